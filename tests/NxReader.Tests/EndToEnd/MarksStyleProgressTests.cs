/*
 * End-to-end checks, against the shared host, of four features: the bookmark button and drawer,
 * reading themes and font presets, the progress scrubber and its pin, and background pagination of
 * the whole book. State is checked both in the page and on disk by reading the JSON files under
 * the host's data folder directly. Reloads confirm that settings and marks survive. Dispose runs
 * after each test, because xUnit builds a new instance per test.
 */
using OpenQA.Selenium;

namespace NxReader.Tests.EndToEnd;

/// <summary>Bookmarks, reading style, progress and pagination, in the example host.</summary>
[Collection(EndToEndCollection.Name)]
public sealed class MarksStyleProgressTests(ReaderHost host) : IDisposable
{
    // The style is shared by all books: each test here leaves the default one behind.
    public void Dispose() => File.Delete(Path.Combine(host.DataDirectory, "style", "settings.json"));

    [Fact]
    public void The_bookmark_button_marks_the_page_and_the_drawer_lists_jumps_and_deletes()
    {
        TestEpub.Write(host.DataDirectory, "marks", paragraphs: 20);
        host.OpenReader("marks", expectedText: "Chapter 1 paragraph 1.");
        // The pattern (1, > 1) waits until the chapter spans more than one page, so the arrow key
        // has a page to move to.
        host.WaitFor(_ => host.Page() is (1, > 1));
        host.PressInFrame(Keys.ArrowRight);
        host.WaitFor(_ => host.Page().Page == 2);

        host.Click(".reader-bookmark-fab");
        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-bookmark-fab--active")).Count == 1);

        // A reload must restore both page 2 and the active bookmark button. Going back to page 1,
        // which has no mark, must clear that state.
        host.Driver.Navigate().Refresh();
        host.WaitFor(_ => host.FrameText().Length > 0 && host.Page().Page == 2);
        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-bookmark-fab--active")).Count == 1);
        host.PressInFrame(Keys.ArrowLeft);
        host.WaitFor(d => host.Page().Page == 1 && d.FindElements(By.CssSelector(".reader-bookmark-fab--active")).Count == 0);

        host.Menu("Bookmarks");
        host.WaitFor(_ => host.Text(".reader-panel-row-split").Contains("Chapter 1 paragraph"));
        // The row's first button jumps to the marked page, so the reader is back on page 2 with
        // the button active.
        host.Click(".reader-panel-row-split button");
        host.WaitFor(d => host.Page().Page == 2 && d.FindElements(By.CssSelector(".reader-bookmark-fab--active")).Count == 1);

        host.Menu("Bookmarks");
        host.WaitFor(d => d.FindElements(By.CssSelector(".reader-panel-row-split button")).Single(b => b.Text == "Delete")).Click();
        host.WaitFor(d => d.FindElement(By.CssSelector(".sx-drawer-body")).Text.Contains("No bookmarks yet"));
        // After the only mark is deleted, bookmarks/marks.json must hold no entry with an Id.
        Assert.DoesNotContain("\"Id\"", File.ReadAllText(Path.Combine(host.DataDirectory, "bookmarks", "marks.json")));
    }

    [Fact]
    public void A_theme_colours_the_frame_and_the_shell_and_comes_back_after_a_reload()
    {
        TestEpub.Write(host.DataDirectory, "style", paragraphs: 4);
        host.OpenReader("style", expectedText: "Chapter 1 paragraph 1.");
        string FrameStyle(string property) => host.InFrame(d => (string)((IJavaScriptExecutor)d).ExecuteScript(
            "return getComputedStyle(document.documentElement)[arguments[0]]", property)!);
        // The text-height button opens the style panel. The Calm theme and preset 2 must give the
        // same colour in the frame (as rgb) and in the topbar's inline style (as hex), plus a 32px
        // font size.
        host.Click("button.reader-action-btn:has(.fa-text-height)");
        host.WaitFor(d => d.FindElements(By.CssSelector(".style-theme-btn")).Single(b => b.Text == "Calm")).Click();
        host.WaitFor(d => d.FindElements(By.CssSelector(".style-preset-btn")).First(b => b.Text == "2")).Click();
        host.WaitFor(_ => FrameStyle("backgroundColor") == "rgb(244, 225, 198)" && FrameStyle("fontSize") == "32px");
        host.WaitFor(d => d.FindElement(By.CssSelector(".host-topbar")).GetDomAttribute("style")!.Contains("#f4e1c6"));

        host.Driver.Navigate().Refresh();
        host.WaitFor(_ => host.FrameText().Contains("Chapter 1 paragraph 1.")
                          && FrameStyle("backgroundColor") == "rgb(244, 225, 198)" && FrameStyle("fontSize") == "32px");
    }

    [Fact]
    public void The_scrubber_moves_in_the_chapter_shows_completion_and_stays_pinned()
    {
        TestEpub.Write(host.DataDirectory, "progress", paragraphs: 30);
        host.OpenReader("progress", expectedText: "Chapter 1 paragraph 1.");
        // More than two pages are needed, so that moving to the end lands well away from the first
        // page.
        host.WaitFor(_ => host.Page() is (1, > 2));
        var pages = host.Page().Pages;
        host.Click(".status-chapter"); // the status bar, beside its page counter
        host.WaitFor(d => d.FindElement(By.CssSelector(".reader-scrubber .read-progress")).Displayed);
        // Setting the range input to 100 must move the reader to the chapter's last page.
        host.Change(".read-progress-input", "100");
        host.WaitFor(_ => host.Page() == (pages, pages));
        host.WaitFor(_ => host.Text(".status-completion").EndsWith('%'));

        host.Menu("Pin progress bar");
        host.Driver.Navigate().Refresh();
        host.WaitFor(d => host.FrameText().Length > 0 && d.FindElement(By.CssSelector(".reader-scrubber--pinned .read-progress")).Displayed);
    }

    [Fact]
    public void Every_chapter_is_paginated_in_the_background_for_book_pages_and_cached()
    {
        TestEpub.Write(host.DataDirectory, "pages", chapters: 3, paragraphs: 20);
        host.OpenReader("pages", expectedText: "Chapter 1 paragraph 1.");
        host.WaitFor(_ => host.Page() is (1, > 1));
        var chapterPages = host.Page().Pages;
        host.Click(".status-page");
        // Clicking the page counter switches it to whole-book pages. All three chapters have the
        // same length, so a total above twice one chapter's count needs pages from all three
        // chapters.
        host.WaitFor(_ => host.Page() is (1, var total) && total > 2 * chapterPages);
        // The cache is exactly one pages%23*.json file under progress; %23 is the URL encoding of
        // '#'.
        host.WaitFor(_ => Directory.GetFiles(Path.Combine(host.DataDirectory, "progress"), "pages%23*.json").Length == 1);
    }
}
