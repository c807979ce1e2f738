/*
 * Renders ReaderSidebar on its own against one shared ReaderSidebarState, seeded with book b1 that
 * has chapters One and Two, chapter 0 current and one bookmark. The sidebar is only ever driven
 * through that state. State setters should show up as rerendered marks, and clicks should come
 * back out through the relay handlers a test subscribes for the book. Each subscription is
 * disposed at the end of its test through using.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core;
using NxReader.Blazor;
using NxReader.Blazor.Components;
using NxReader.Blazor.Services;
using NxReader.Core.Models;
using static NxReader.Tests.Core.Cfi;

namespace NxReader.Tests.Components;

public class ReaderSidebarTests : BunitContext
{
    /// <summary>
    /// The same instance is registered for the component and kept by the test, so both sides see
    /// one state.
    /// </summary>
    private readonly ReaderSidebarState _state = new();

    public ReaderSidebarTests()
    {
        Services.AddSingleton<IReaderSidebarState>(_state);
        Services.AddSingleton<INextUILocalizer>(new NextUILocalizer(ReaderStrings.English));
        _state.RetainBook("b1"); // the reader holds the book while it is open
        // Chapter 0 is current, so "Two" starts unmarked.
        _state.SetBook("b1", new BookInfo("Book", null, "en", "v1", [new(0, "One"), new(1, "Two")]), 0);
        // The bookmark is in chapter 1 at block 3. The jump request asserted below carries exactly
        // these values.
        _state.SetBookmarks("b1", [new BookmarkEntry("m1", "b1", 1, At(1, 3), "A note", DateTimeOffset.UtcNow)]);
    }

    [Fact]
    public void Clicks_reach_the_reader_through_the_relays()
    {
        var chapters = new List<int>();
        var jumps = new List<ReaderBookmarkJumpRequest>();
        var deletes = new List<string>();
        // Each relay records what the sidebar sends, so the assertions can check values without a
        // reader.
        using var chapterRelay = _state.SubscribeJumpToChapter("b1", i => { chapters.Add(i); return Task.CompletedTask; });
        using var bookmarkRelay = _state.SubscribeJumpToBookmark("b1", j => { jumps.Add(j); return Task.CompletedTask; });
        using var deleteRelay = _state.SubscribeDeleteBookmark("b1", id => { deletes.Add(id); return Task.CompletedTask; });
        var sidebar = Render<ReaderSidebar>(ps => ps.Add(p => p.BookId, "b1"));

        // Item 1 on the default chapters tab is chapter "Two", so the chapter relay gets index 1.
        sidebar.FindAll(".reader-sidebar-item")[1].Click();
        // Tab 1 lists the bookmarks. The only row there is then jumped to, and then deleted.
        sidebar.FindAll(".reader-sidebar-tab")[1].Click();
        sidebar.Find(".reader-sidebar-item").Click();
        sidebar.Find(".reader-sidebar-delete").Click();

        Assert.Equal([1], chapters);
        Assert.Equal([new ReaderBookmarkJumpRequest("m1", 1, At(1, 3))], jumps);
        Assert.Equal(["m1"], deletes);
    }

    [Fact]
    public async Task Marks_follow_the_state_and_the_tab_survives_remounting()
    {
        var sidebar = Render<ReaderSidebar>(ps => ps.Add(p => p.BookId, "b1"));
        Assert.Contains("Two", sidebar.Find(".reader-sidebar-item:not(.reader-sidebar-item--current)").TextContent);
        _state.SetChapterIndex("b1", 1);
        // A state change rerenders the sidebar outside the test's call, so the check waits for it.
        sidebar.WaitForAssertion(() => Assert.Contains("Two", sidebar.Find(".reader-sidebar-item--current").TextContent));

        sidebar.FindAll(".reader-sidebar-tab")[1].Click();
        _state.SetActiveBookmarkId("b1", "m1");
        _state.SetViewportBookmarkIds("b1", new HashSet<string> { "m1" });
        // A row must carry both marks at once: active from SetActiveBookmarkId and in-view from
        // SetViewportBookmarkIds.
        sidebar.WaitForAssertion(() => Assert.NotNull(sidebar.Find(".reader-sidebar-row--active.reader-sidebar-row--in-view")));

        await DisposeComponentsAsync();
        // The new sidebar is not clicked, yet it finds the active bookmark row. The bookmarks tab
        // chosen before the remount is therefore still selected.
        var again = Render<ReaderSidebar>(ps => ps.Add(p => p.BookId, "b1"));
        Assert.Contains("A note", again.Find(".reader-sidebar-row--active").TextContent);
    }

    [Fact]
    public void The_digest_tab_asks_for_and_shows_the_digest()
    {
        var requests = 0;
        using var relay = _state.SubscribeGenerateDigest("b1", () => { requests++; return Task.CompletedTask; });
        var sidebar = Render<ReaderSidebar>(ps => ps.Add(p => p.BookId, "b1"));
        // Tab 2 is the digest tab.
        sidebar.FindAll(".reader-sidebar-tab")[2].Click();

        sidebar.Find(".reader-sidebar-action").Click();
        // The relay handler only counts. The test supplies the digest through the state itself, as
        // a handler would once a digest exists.
        _state.SetDigest("b1", new ReaderDigest("b1", 0, "The gist."), false, null);

        Assert.Equal(1, requests);
        sidebar.WaitForAssertion(() => Assert.Equal("The gist.", sidebar.Find(".reader-sidebar-digest").TextContent));
    }
}
