using OpenQA.Selenium;

namespace NxReader.Tests.EndToEnd;

/// <summary>Opening, paging, closing and the sidebar, in the example host.</summary>
[Collection(EndToEndCollection.Name)]
public sealed class ReadingTests(ReaderHost host)
{
    private const int Paragraphs = 30;

    [Fact]
    public void Pages_with_keys_and_crosses_chapters_at_both_ends()
    {
        TestEpub.Write(host.DataDirectory, "paging", paragraphs: Paragraphs);
        host.OpenReader("paging", expectedText: "Chapter 1 paragraph 1.");
        host.WaitFor(_ => host.Page() is (1, > 2));
        var pages = host.Page().Pages;

        host.PressInFrame(Keys.ArrowRight);
        host.WaitFor(_ => host.Page() == (2, pages));
        for (var page = 3; page <= pages; page++)
        {
            host.PressInFrame(Keys.ArrowRight);
            host.WaitFor(_ => host.Page().Page == page);
        }

        // Past the last page: the next chapter.
        host.PressInFrameUntil(Keys.ArrowRight, () => host.Status().Chapter == "2/2" && host.FrameText().Contains("Chapter 2 paragraph 1."));
        Assert.EndsWith("/read/ebook/paging/1", host.Driver.Url);

        host.WaitFor(_ => host.Page().Page == 1);
        // Before the first page: the previous chapter, at its end.
        host.PressInFrameUntil(Keys.ArrowLeft, () => host.Status().Chapter == "1/2");
        host.WaitFor(_ => host.Page() == (pages, pages));

        host.Menu("Next chapter");
        host.WaitFor(_ => host.Status().Chapter == "2/2");
        host.Menu("Chapters");
        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-panel-row button")).First(b => b.Text.Contains("Chapter 1 Title"))).Click();
        host.WaitFor(_ => host.Status() == ("1/2", $"1/{pages}"));
    }

    [Fact]
    public void Back_saves_the_exact_position_and_reopening_returns_to_it()
    {
        TestEpub.Write(host.DataDirectory, "closing", paragraphs: Paragraphs);
        host.OpenReader("closing", expectedText: "Chapter 1 paragraph 1.");
        host.WaitFor(_ => host.Page() is (1, > 2));
        host.PressInFrame(Keys.ArrowRight);
        host.WaitFor(_ => host.Page().Page == 2);
        host.PressInFrame(Keys.ArrowRight);
        host.WaitFor(_ => host.Page().Page == 3);
        var text = host.FrameText();

        host.Menu("Back");
        host.WaitFor(d => d.Url == host.BaseUrl + "/");
        Assert.Contains("\"PageNumber\":3", File.ReadAllText(Path.Combine(host.DataDirectory, "positions", "closing.json")));

        host.OpenReader("closing");
        host.WaitFor(_ => host.Page().Page == 3);
        Assert.Equal(text, host.FrameText());
    }

    [Fact]
    public void The_sidebar_moves_the_reader_follows_it_and_shows_the_digest()
    {
        TestEpub.Write(host.DataDirectory, "sidebar", paragraphs: 6);
        host.OpenReader("sidebar", expectedText: "Chapter 1 paragraph 1.");

        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-sidebar-item")).Single(b => b.Text.Contains("Chapter 2 Title"))).Click();
        host.WaitFor(d => host.Status().Chapter == "2/2" && host.FrameText().Contains("Chapter 2 paragraph 1.") && d.Url.EndsWith("/read/ebook/sidebar/1"));
        Assert.Contains("Chapter 2 Title", host.Text(".reader-sidebar-item--current"));

        host.Menu("Previous chapter");
        host.WaitFor(_ => host.Text(".reader-sidebar-item--current").Contains("Chapter 1 Title"));

        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-sidebar-tab")).Single(t => t.Text.Contains("Digest"))).Click();
        host.Click(".reader-sidebar-action");
        host.WaitFor(_ => host.Text(".reader-sidebar-digest").StartsWith("Chapter 1 Heading Chapter 1 paragraph 1."));
    }
}
