/*
 * Tests PaginationData. It parses a JSON page map, made of chapter keys each holding a list of
 * page-start CFIs, into one flat AllCfis list ordered by chapter, plus ChapterRanges giving each
 * chapter's start and count in that list. The tests also cover merging one chapter's new map into
 * the book, keeping one chapter only, and finding which page of a chapter contains a CFI.
 */
using NxReader.Core.Models;
using static NxReader.Tests.Core.Cfi;

namespace NxReader.Tests.Core;

public class PaginationDataTests
{
    /// <summary>
    /// Builds the allPaginated page-map JSON from chapter and page-start CFI lists.
    /// DefaultServicesTests uses it as well.
    /// </summary>
    internal static string Json(params (int Chapter, string[] Pages)[] chapters)
        => "{\"allPaginated\":true,\"data\":[" + string.Join(",", chapters.Select(c =>
            $"{{\"key\":{c.Chapter},\"value\":[{string.Join(",", c.Pages.Select(p => $"{{\"cfi\":\"{p}\"}}"))}]}}")) + "]}";

    /// <summary>
    /// Chapter 1 is listed before chapter 0, to show that parsing sorts by chapter.
    /// </summary>
    private static readonly PaginationData Book = PaginationData.FromJson(Json(
        (1, [At(1, 0), At(1, 6)]),
        (0, [At(0, 0), At(0, 5), At(0, 9)])))!;

    [Fact]
    public void Parses_chapters_in_order_into_contiguous_ranges()
    {
        Assert.Equal([At(0, 0), At(0, 5), At(0, 9), At(1, 0), At(1, 6)], Book.AllCfis);
        // Chapter 0 starts at 0 with 3 pages, and chapter 1 starts at 3 with 2 pages, which makes
        // 5 in all.
        Assert.Equal((0, 3), Book.ChapterRanges[0]);
        Assert.Equal((3, 2), Book.ChapterRanges[1]);
        Assert.Equal(5, Book.TotalPages);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"data\":[{\"value\":[]}]}")]
    [InlineData("{\"allPaginated\":true}")]
    public void Rejects_other_shapes(string json) => Assert.Null(PaginationData.FromJson(json));

    [Fact]
    public void MergeChapter_replaces_one_chapter_and_moves_the_rest()
    {
        var chapter = PaginationData.FromJson(Json((0, [At(0, 0), At(0, 3), At(0, 6), At(0, 9)])));
        // Chapter 0 grows from 3 pages to 4, so chapter 1 moves to start at 4, and AllCfis[4] is
        // its first page.
        var merged = PaginationData.MergeChapter(Book, 0, chapter);

        Assert.Equal((0, 4), merged.ChapterRanges[0]);
        Assert.Equal((4, 2), merged.ChapterRanges[1]);
        Assert.Equal(At(1, 0), merged.AllCfis[4]);
        // A null chapter map leaves the book unchanged and returns the same instance.
        Assert.Same(Book, PaginationData.MergeChapter(Book, 0, null));
        Assert.Same(Book, PaginationData.MergeChapter(Book, 1, chapter)); // holds no pages for chapter 1
    }

    [Fact]
    public void KeepOnlyChapter_drops_the_others()
    {
        var kept = PaginationData.KeepOnlyChapter(Book, 1);

        Assert.Equal([1], kept.ChapterRanges.Keys);
        // The kept chapter is renumbered to start at 0 in the new list.
        Assert.Equal((0, 2), kept.ChapterRanges[1]);
    }

    [Theory]
    [InlineData(0, 0, 0, 0)]
    [InlineData(0, 5, 0, 1)]
    [InlineData(0, 7, 12, 1)]
    [InlineData(0, 30, 0, 2)]
    [InlineData(1, 0, 0, 0)]
    public void ChapterLocalIndexOf_finds_the_last_page_starting_at_or_before(int chapter, int block, int offset, int page)
        => Assert.Equal(page, Book.ChapterLocalIndexOf(At(chapter, block, offset), chapter));

    [Fact]
    public void ChapterLocalIndexOf_is_unknown_for_a_missing_chapter_or_cfi()
    {
        Assert.Equal(-1, Book.ChapterLocalIndexOf(At(2, 0), 2));
        Assert.Equal(-1, Book.ChapterLocalIndexOf("", 0));
        // Step /4/1 comes before At(0, 0), which is /4/2, so the lookup clamps to page 0 instead
        // of giving -1.
        Assert.Equal(0, Book.ChapterLocalIndexOf("epubcfi(/6/2!/4/1:0)", 0)); // before the first start
    }
}
