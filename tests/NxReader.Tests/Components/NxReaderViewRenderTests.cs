/*
 * Renders NxReaderView for a test EPUB written to a fresh temporary data directory, with the real
 * core services registered and JavaScript interop in loose mode, and blocks in the constructor
 * until the header shows the book as loaded. The tests drive the menu, the Chapters drawer and the
 * style drawer through clicks. Where the reader frame would report back, they call the view's
 * callbacks (OnPagePositionChanged, OnBackgroundPaginationComplete) directly. They then read the
 * position, bookmark and style stores to see what the view saved.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core;
using NxReader.Blazor;
using NxReader.Blazor.Components;
using NxReader.Blazor.Services;
using NxReader.Core;
using NxReader.Core.Contracts;
using NxReader.Core.Models;
using NxReader.Core.Services;
using static NxReader.Tests.Core.Cfi;

namespace NxReader.Tests.Components;

/// <summary>NxReaderView's menus and style drawer, rendered through the NextUI stand-in's components (no JavaScript).</summary>
public sealed class NxReaderViewRenderTests : BunitContext
{
    /// <summary>
    /// Each test gets its own directory, because xUnit builds a new class instance per test.
    /// Dispose deletes it again.
    /// </summary>
    private readonly NxReaderOptions _options = new() { DataDirectory = Directory.CreateTempSubdirectory("nxreader-view-").FullName };
    /// <summary>
    /// Kept as a field so a test can both register this instance and read BackgroundSeedHex from it
    /// afterwards.
    /// </summary>
    private readonly ReaderThemeOverride _themeOverride = new();
    private readonly IRenderedComponent<NxReaderView> _view;

    public NxReaderViewRenderTests()
    {
        TestEpub.Write(_options.DataDirectory, "b1");
        // In loose mode, bUnit answers JS calls that have no setup with default results instead of
        // throwing. The calls are still recorded in JSInterop.Invocations.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(_options);
        Services.AddSingleton<IBookContentProvider, EpubBookContentProvider>();
        Services.AddSingleton<IReadingPositionStore, ReadingPositionStore>();
        Services.AddSingleton<IBookmarkStore, BookmarkStore>();
        Services.AddSingleton<IReadProgressService, ReadProgressService>();
        Services.AddSingleton<IReadingStyleService, ReadingStyleService>();
        Services.AddSingleton<IFontService, FontService>();
        Services.AddSingleton<IReaderJsBridge, ReaderJsBridge>();
        Services.AddSingleton<IReaderSidebarState, ReaderSidebarState>();
        Services.AddSingleton<IReaderThemeOverride>(_themeOverride);
        Services.AddSingleton<IThemeState, ThemeState>();
        Services.AddSingleton<INextUILocalizer>(new NextUILocalizer(ReaderStrings.English));

        _view = Render<NxReaderView>(ps => ps.Add(p => p.BookId, "b1"));
        // Retried on each render, because the book loads after the first render. "1/2" means
        // chapter 1 of the book's 2 chapters.
        _view.WaitForAssertion(() =>
        {
            Assert.Equal("Test Book · Ann Author", _view.Find(".reader-header-title").TextContent);
            Assert.Equal("1/2", _view.Find(".status-chapter").TextContent); // loaded: the header actions are there
        });
    }

    protected override void Dispose(bool disposing)
    {
        // The bUnit context disposes the rendered components first, so the directory is deleted
        // only after the view is torn down.
        base.Dispose(disposing);
        Directory.Delete(_options.DataDirectory, recursive: true);
    }

    // The view's loading continues on the thread pool after it shows; a click that meets a render in flight is repeated.
    private void ClickUntil(string css, Func<bool> done) => _view.WaitForAssertion(() =>
    {
        // It clicks only while the goal is unmet, so a retry after success cannot click again and
        // close the menu or drawer it just opened.
        if (!done())
            _view.Find(css).Click();
        Assert.True(done());
    });

    [Fact]
    public void The_menu_opens_the_chapters_drawer_and_closes()
    {
        ClickUntil("button.reader-action-btn--menu", () => _view.FindAll("[role=menuitem]").Count > 0);
        var items = _view.FindAll("[role=menuitem]");
        Assert.Equal("Back", items[0].TextContent);
        // Index 1 is the entry that follows Back, and it is disabled while the first chapter is
        // shown.
        Assert.True(items[1].HasAttribute("disabled")); // no chapter before the first

        items.Single(i => i.TextContent == "Chapters").Click();
        Assert.Empty(_view.FindAll("[role=menu]"));
        Assert.Equal("Chapters", _view.Find(".sx-drawer-title").TextContent);
        Assert.Equal(["1. Chapter 1 Title", "2. Chapter 2 Title"], _view.FindAll(".reader-panel-row").Select(r => r.TextContent.Trim()));

        _view.Find(".sx-drawer-close").Click();
        Assert.Empty(_view.FindAll(".sx-drawer"));
    }

    // Opens the Chapters drawer from the menu and clicks the chapter's row.
    private void JumpToChapter(int chapter)
    {
        ClickUntil("button.reader-action-btn--menu", () => _view.FindAll("[role=menuitem]").Count > 0);
        _view.FindAll("[role=menuitem]").Single(i => i.TextContent == "Chapters").Click();
        // Rows are zero-based while the chapter argument is one-based, so JumpToChapter(2) clicks
        // row 1. The status then reads "2/2".
        _view.FindAll(".reader-panel-row button")[chapter - 1].Click();
        _view.WaitForAssertion(() => Assert.Equal($"{chapter}/2", _view.Find(".status-chapter").TextContent));
    }

    [Fact]
    public async Task A_chapter_jump_saves_the_new_chapter_at_its_first_page()
    {
        JumpToChapter(2);
        // This reports page 3 of 5 inside chapter index 1, so that the later jump has a non-first
        // page to discard.
        await _view.InvokeAsync(() => _view.Instance.OnPagePositionChanged(3, 5, At(1, 4), At(1, 5))); // the frame turned to page 3
        JumpToChapter(1);

        var positions = Services.GetRequiredService<IReadingPositionStore>();
        await _view.WaitForAssertionAsync(async () =>
        {
            var saved = await positions.GetAsync("b1");
            // The saved chapter index is zero-based (0 for the displayed "1/2"), and the page is
            // back at 1, not 3. The cast makes the tuple match the nullable PageNumber.
            Assert.Equal((0, (int?)1), (saved!.ChapterIndex, saved.PageNumber));
        });
    }

    [Fact]
    public async Task A_bookmark_of_a_chapter_the_cached_page_map_lacks_is_not_on_every_page()
    {
        // The bookmark sits in chapter index 1 at block 9, which the cached map below knows
        // nothing about.
        await Services.GetRequiredService<IBookmarkStore>().AddAsync("b1", new BookmarkEntry("m1", "b1", 1, At(1, 9), "note", DateTimeOffset.UtcNow));
        // A page map cached when the book had one chapter.
        await _view.InvokeAsync(() => _view.Instance.OnBackgroundPaginationComplete(
            $$"""{"allPaginated":true,"data":[{"key":0,"value":[{"cfi":"{{At(0, 0)}}"},{"cfi":"{{At(0, 2)}}"}]}]}"""));
        // Chapter 2 is index 1, which the cached map lacks.
        JumpToChapter(2);
        await _view.InvokeAsync(() => _view.Instance.OnPagePositionChanged(1, 5, At(1, 0), At(1, 1)));

        // After turning a page in that chapter, the bookmark button must not show as active.
        await _view.InvokeAsync(_view.Instance.GotoNextPageAsync);
        Assert.Empty(_view.FindAll(".reader-bookmark-fab--active"));
    }

    [Fact]
    public async Task The_style_drawer_applies_and_saves_theme_and_switches()
    {
        // This matches the one header action that is not the menu button and clicks it until the
        // Reading style drawer is open.
        ClickUntil("button.reader-action-btn:not(.reader-action-btn--menu)", () => _view.FindAll(".sx-drawer-title").Any(t => t.TextContent == "Reading style"));

        await _themeOverride.SetAsync("b2", "#123456"); // a reader mounted later: the view's next change wins again
        _view.FindAll(".style-theme-btn").Single(b => b.TextContent == "Paper").Click();
        _view.Find(".style-toggle input[role=switch]").Change(true); // invert, enabled by the preset
        Assert.Contains("style-theme-btn--active", _view.FindAll(".style-theme-btn").Single(b => b.TextContent == "Paper").ClassName);

        var styles = Services.GetRequiredService<IReadingStyleService>();
        // Saving happens asynchronously, so the loaded settings are polled until they hold the
        // paper theme with inversion on.
        await _view.WaitForAssertionAsync(async () =>
        {
            var saved = await styles.LoadAsync();
            Assert.Equal(("paper", true), (saved.Theme, saved.IsThemeInverted));
        });
        Assert.Equal("#1f1a1a", _themeOverride.BackgroundSeedHex); // the inverted paper background reaches the shell
        Assert.Contains("--reader-bg: #1f1a1a", _view.Find(".reader-page").GetAttribute("style"));
        // The style change is also pushed to the frame through this JS call.
        Assert.Contains(JSInterop.Invocations, i => i.Identifier == "easyreadHost.applyCssStylesBatch");
    }
}
