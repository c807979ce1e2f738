/*
 * Tests CfiFragmentList, which keeps ranges per chapter along with a read count for each piece.
 * Lists are built from block numbers through Seen and At. The tests cover merging overlapping
 * ranges within a chapter, splitting counts where read ranges overlap, querying the highest count
 * over a span, and clearing ranges before, after or between CFIs, including across chapters.
 */
using NxReader.Core.Models;
using static NxReader.Tests.Core.Cfi;

namespace NxReader.Tests.Core;

public class CfiFragmentListTests
{
    /// <summary>
    /// Each tuple is added as one fragment from block From to block To of that chapter, at offset
    /// 0.
    /// </summary>
    private static CfiFragmentList Seen(params (int Chapter, int From, int To)[] ranges)
    {
        var list = new CfiFragmentList(null);
        foreach (var (chapter, from, to) in ranges)
            list.AddFragment(At(chapter, from), At(chapter, to), chapter);
        return list;
    }

    [Fact]
    public void Overlapping_ranges_of_a_chapter_merge_and_chapters_stay_apart()
    {
        // The blocks 1–5 and 4–9 overlap and become 1–9. The range 20–25 stays separate, and the
        // list comes back ordered by chapter even though chapter 1 was added before 20–25.
        var list = Seen((0, 1, 5), (0, 4, 9), (1, 1, 2), (0, 20, 25));

        Assert.Equal(
            [new CfiFragment(0, At(0, 1), At(0, 9)), new CfiFragment(0, At(0, 20), At(0, 25)), new CfiFragment(1, At(1, 1), At(1, 2))],
            list.GetFragments());
    }

    [Fact]
    public void Read_ranges_raise_the_count_of_what_they_cover_only()
    {
        // Trace: seen 1–9 at 0. Reading 3–5 gives 1–3:0, 3–5:1, 5–9:0. Reading 4–12 lifts 4–5 to 2
        // and 5–9 to 1, and extends that piece to 12.
        var list = Seen((0, 1, 9));
        list.AddReadRange(At(0, 3), At(0, 5), 0);
        list.AddReadRange(At(0, 4), At(0, 12), 0);

        Assert.Equal(
            [
                new CfiFragment(0, At(0, 1), At(0, 3), 0), new CfiFragment(0, At(0, 3), At(0, 4), 1),
                new CfiFragment(0, At(0, 4), At(0, 5), 2), new CfiFragment(0, At(0, 5), At(0, 12), 1),
            ],
            list.GetFragments());
        Assert.Equal(2, list.GetMaxReadCount(At(0, 0), At(0, 30)));
        Assert.Equal(1, list.GetMaxReadCount(At(0, 10), At(0, 11)));
        Assert.Equal(0, list.GetMaxReadCount(At(0, 20), At(0, 30)));
        // Ranges end exclusively, so a query starting at 12 counts nothing.
        Assert.Equal(0, list.GetMaxReadCount(At(0, 12), At(0, 20))); // only touches the read range's end
        // Seeing a range again keeps its counts.
        list.AddFragment(At(0, 0), At(0, 30), 0);
        Assert.Equal(2, list.GetMaxReadCount(At(0, 4), At(0, 4, 5)));
    }

    [Fact]
    public void Clears_cut_at_cfi_boundaries()
    {
        var range = Seen((0, 1, 9), (1, 1, 9));
        // One clear that spans chapters cuts chapter 0 at block 5 and chapter 1 at block 3.
        range.ClearRange(At(0, 5), At(1, 3));
        Assert.Equal([new CfiFragment(0, At(0, 1), At(0, 5)), new CfiFragment(1, At(1, 3), At(1, 9))], range.GetFragments());

        var before = Seen((0, 1, 9), (1, 1, 9));
        before.ClearBefore(At(1, 4));
        Assert.Equal([new CfiFragment(1, At(1, 4), At(1, 9))], before.GetFragments());

        var after = Seen((0, 1, 9), (1, 1, 9));
        after.ClearAfter(At(0, 4));
        Assert.Equal([new CfiFragment(0, At(0, 1), At(0, 4))], after.GetFragments());

        after.ClearAll();
        Assert.Empty(after.GetFragments());
    }
}
