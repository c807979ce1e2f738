using Bunit;
using Microsoft.AspNetCore.Components;
using NxReader.Blazor.Components;
using NxReader.Core.Models;
using NxReader.Tests.Core;
using static NxReader.Tests.Core.Cfi;

namespace NxReader.Tests.Components;

public class ReadProgressBarTests : BunitContext
{
    // Two chapters of five pages each; pages 0-1 and 3 of chapter 0 and page 0 of chapter 1 are read.
    private static readonly PaginationData Pagination = PaginationData.FromJson(PaginationDataTests.Json(
        (0, Enumerable.Range(0, 5).Select(p => At(0, p * 4)).ToArray()),
        (1, Enumerable.Range(0, 5).Select(p => At(1, p * 4)).ToArray())))!;

    /// <summary>
    /// xUnit makes a new instance per test, so each test starts with an empty list; both renders in
    /// one test share it.
    /// </summary>
    private readonly List<double> _jumps = [];

    private IRenderedComponent<ReadProgressBar> RenderBar(bool bookMode, double percent, bool interactive = true)
    {
        var fragments = new CfiFragmentList(null);
        fragments.AddReadRange(At(0, 0), At(0, 6), 0);
        fragments.AddReadRange(At(0, 12), At(0, 13), 0);
        fragments.AddReadRange(At(1, 0), At(1, 2), 1);
        return Render<ReadProgressBar>(ps => ps
            .Add(p => p.Fragments, fragments)
            .Add(p => p.Pagination, Pagination)
            .Add(p => p.BookMode, bookMode)
            .Add(p => p.CurrentChapterIndex, 0)
            .Add(p => p.CurrentPercentage, percent)
            .Add(p => p.IsInteractive, interactive)
            .Add(p => p.OnJumpNavigate, (double v) => _jumps.Add(v)));
    }

    [Fact]
    public async Task Unread_navigation_jumps_to_the_nearest_unread_page_of_the_book()
    {
        // Ten pages of 10% each; 35% falls in page 3, which covers 30-40%.
        var bar = RenderBar(bookMode: true, percent: 35); // page 3 of 10

        // Page p of ten spans p*10 to p*10+10 percent, so a jump lands on its middle, p*10+5.
        await bar.InvokeAsync(() => bar.Instance.NavigatePrevUnread());
        await bar.InvokeAsync(() => bar.Instance.NavigateNextUnread());

        Assert.Equal([25, 45], _jumps); // the middles of pages 2 and 4
        Assert.Equal(3, bar.FindAll(".read-progress-read").Count); // pages 0-1, 3 and 5
        // The two chapters show a single mark.
        Assert.Single(bar.FindAll(".read-progress-chapter-mark"));
    }

    [Fact]
    public void Unread_navigation_stops_at_the_scope_of_the_chapter()
    {
        // In chapter mode the percent is of chapter 0's five pages, so 90% lands on page 4.
        var bar = RenderBar(bookMode: false, percent: 90); // the last page of chapter 0

        Assert.True(bar.Instance.CanPrevUnread());
        // Chapter 1 still has unread pages, but they lie outside the chapter's scope.
        Assert.False(bar.Instance.CanNextUnread());
    }

    [Fact]
    public void A_click_on_the_track_jumps_to_its_percent_only_when_interactive()
    {
        RenderBar(bookMode: true, percent: 0).Find("input.read-progress-input").Change(new ChangeEventArgs { Value = "62.5" });
        // This bar is not interactive and ignores the change, so only 62.5 is recorded.
        RenderBar(bookMode: true, percent: 0, interactive: false).Find("input.read-progress-input").Change(new ChangeEventArgs { Value = "10" });

        Assert.Equal([62.5], _jumps);
    }
}
