/*
 * End-to-end reading flows in the shared host. Keys page across both ends of a chapter, and the
 * Back menu item saves the exact position. The reader reopens as a host tab at that position, and
 * the sidebar tracks the chapter and builds a digest. Thirty paragraphs give each chapter several
 * pages. Chapter routes are zero-based, so the second chapter, shown as 2/2, has route segment 1.
 */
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
        // The first press is checked against the whole pair, so the page count must also stay the
        // same.
        host.WaitFor(_ => host.Page() == (2, pages));
        for (var page = 3; page <= pages; page++)
        {
            host.PressInFrame(Keys.ArrowRight);
            host.WaitFor(_ => host.Page().Page == page);
        }

        // Past the last page: the next chapter.
        host.PressInFrameUntil(Keys.ArrowRight, () => host.Status().Chapter == "2/2" && host.FrameText().Contains("Chapter 2 paragraph 1."));
        // The browser route must follow the turn, to chapter index 1.
        Assert.EndsWith("/read/ebook/paging/1", host.Driver.Url);

        host.WaitFor(_ => host.Page().Page == 1);
        // Before the first page: the previous chapter, at its end.
        host.PressInFrameUntil(Keys.ArrowLeft, () => host.Status().Chapter == "1/2");
        // Turning back lands on chapter 1's last page, whose count was recorded before.
        host.WaitFor(_ => host.Page() == (pages, pages));

        host.Menu("Next chapter");
        host.WaitFor(_ => host.Status().Chapter == "2/2");
        host.Menu("Chapters");
        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-panel-row button")).First(b => b.Text.Contains("Chapter 1 Title"))).Click();
        // Picking chapter 1 in the Chapters panel opens it at page 1, not at the last page shown
        // earlier.
        host.WaitFor(_ => host.Status() == ("1/2", $"1/{pages}"));
    }

    [Fact]
    public void Back_saves_the_exact_position_and_reopening_returns_to_it_as_a_tab_in_the_same_session()
    {
        TestEpub.Write(host.DataDirectory, "closing", paragraphs: Paragraphs, title: "Closing Book");
        // A second book, used later for the tab checks.
        TestEpub.Write(host.DataDirectory, "closing-other", title: "Other Book");
        host.OpenReader("closing", expectedText: "Chapter 1 paragraph 1.");
        host.WaitFor(_ => host.Page() is (1, > 2));
        // Into the second chapter, past its first page.
        host.Menu("Next chapter");
        host.WaitFor(_ => host.Status().Chapter == "2/2" && host.Page() is (1, > 2));
        host.PressInFrame(Keys.ArrowRight);
        host.WaitFor(_ => host.Page().Page == 2);
        host.PressInFrame(Keys.ArrowRight);
        host.WaitFor(_ => host.Page().Page == 3);
        var text = host.FrameText();

        host.Menu("Back");
        // Back returns to the root. By then the position file must hold chapter index 1 and page
        // 3.
        host.WaitFor(d => d.Url == host.BaseUrl + "/");
        var saved = File.ReadAllText(Path.Combine(host.DataDirectory, "positions", "closing.json"));
        Assert.Contains("\"ChapterIndex\":1", saved);
        Assert.Contains("\"PageNumber\":3", saved);

        // From Home again, without a reload: the reader opens as a tab at the saved chapter and page.
        OpenFromHome("Closing Book");
        host.WaitFor(d => d.Url.EndsWith("/read/ebook/closing/1") && host.Status() == ("2/2", $"3/{host.Page().Pages}"));
        // The reopened reader must show the same page text, not just the same counters.
        Assert.Equal(text, host.FrameText());

        // Home tab, another book, straight back to the first tab, close the other: it opens again from Home.
        Tab("Home").Click();
        OpenFromHome("Other Book");
        Tab("Closing Book").Click();
        // Switching tabs must route back to the first book's reader and mark its tab active.
        host.WaitFor(d => d.Url.Contains("/read/ebook/closing/") && ActiveTab() == "Closing Book");
        host.Click("button[aria-label='Close Other Book']");
        // The close button is found by its aria-label. Once its tab is gone, opening the book from
        // Home again must show its first paragraph.
        host.WaitFor(d => d.FindElements(By.CssSelector(".host-tab-title")).All(t => t.Text != "Other Book"));
        Tab("Home").Click();
        OpenFromHome("Other Book");
        host.WaitFor(_ => host.FrameText().Contains("Chapter 1 paragraph 1."));
    }

    /// <summary>
    /// Single throws while no tab, or several tabs, carry the title. WaitFor ignores that
    /// InvalidOperationException and retries.
    /// </summary>
    private IWebElement Tab(string title) => host.WaitFor(d => d.FindElements(By.CssSelector(".host-tab-title")).Single(t => t.Text == title));

    private string ActiveTab() => host.Text(".host-tab--active .host-tab-title");

    /// <summary>Clicks a book on Home and waits for its reader in the active tab.</summary>
    private void OpenFromHome(string title)
    {
        host.WaitFor(d => d.FindElements(By.CssSelector(".host-library a")).Single(a => a.Text == title)).Click();
        // ActiveTab throws while no tab is active; WaitFor ignores that, as it does any
        // WebDriverException.
        host.WaitFor(d => ActiveTab() == title && d.FindElements(By.CssSelector(".reader-status-bar")).Count > 0);
    }

    [Fact]
    public void The_sidebar_moves_the_reader_follows_it_and_shows_the_digest()
    {
        TestEpub.Write(host.DataDirectory, "sidebar", paragraphs: 6);
        host.OpenReader("sidebar", expectedText: "Chapter 1 paragraph 1.");

        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-sidebar-item")).Single(b => b.Text.Contains("Chapter 2 Title"))).Click();
        // A sidebar click must change the chapter counter, the frame text and the URL together.
        host.WaitFor(d => host.Status().Chapter == "2/2" && host.FrameText().Contains("Chapter 2 paragraph 1.") && d.Url.EndsWith("/read/ebook/sidebar/1"));
        Assert.Contains("Chapter 2 Title", host.Text(".reader-sidebar-item--current"));

        host.Menu("Previous chapter");
        host.WaitFor(_ => host.Text(".reader-sidebar-item--current").Contains("Chapter 1 Title"));

        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-sidebar-tab")).Single(t => t.Text.Contains("Digest"))).Click();
        host.Click(".reader-sidebar-action");
        // The digest must begin with the chapter's heading followed by its first paragraph.
        host.WaitFor(_ => host.Text(".reader-sidebar-digest").StartsWith("Chapter 1 Heading Chapter 1 paragraph 1."));
    }
}
