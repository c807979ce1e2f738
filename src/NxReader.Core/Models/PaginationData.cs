using System.Text.Json;

namespace NxReader.Core.Models;

/// <summary>
/// The page starts of a book's chapters, from the JSON
/// <c>{"allPaginated":bool,"data":[{"key":chapter,"value":[{"cfi":pageStart},...]},...]}</c>.
/// </summary>
public sealed class PaginationData
{
    private readonly SortedDictionary<int, IReadOnlyList<string>> _chapters;

    private PaginationData(SortedDictionary<int, IReadOnlyList<string>> chapters)
    {
        _chapters = chapters;
        var all = new List<string>();
        var ranges = new Dictionary<int, (int StartIndex, int Count)>();
        foreach (var (chapter, pages) in chapters)
        {
            ranges[chapter] = (all.Count, pages.Count);
            all.AddRange(pages);
        }

        AllCfis = all;
        ChapterRanges = ranges;
    }

    /// <summary>Every page start, chapters in order.</summary>
    public IReadOnlyList<string> AllCfis { get; }

    /// <summary>Per chapter: the index of its first page in <see cref="AllCfis"/> and its page count.</summary>
    public IReadOnlyDictionary<int, (int StartIndex, int Count)> ChapterRanges { get; }

    public int TotalPages => AllCfis.Count;

    /// <summary>Parses the pagination JSON; null when it is not that shape.</summary>
    public static PaginationData? FromJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return null;

            var chapters = new SortedDictionary<int, IReadOnlyList<string>>();
            foreach (var entry in data.EnumerateArray())
            {
                var pages = entry.GetProperty("value").EnumerateArray()
                    .Select(page => page.GetProperty("cfi").GetString() ?? "")
                    .ToList();
                chapters[entry.GetProperty("key").GetInt32()] = pages;
            }

            return new PaginationData(chapters);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Replaces one chapter's pages with those <paramref name="chapterData"/> holds for it; the later chapters move along.</summary>
    public static PaginationData MergeChapter(PaginationData existing, int chapterIndex, PaginationData? chapterData)
    {
        if (chapterData is null || !chapterData._chapters.TryGetValue(chapterIndex, out var pages))
            return existing;

        var chapters = new SortedDictionary<int, IReadOnlyList<string>>(existing._chapters) { [chapterIndex] = pages };
        return new PaginationData(chapters);
    }

    /// <summary>Keeps one chapter only, so that the others count as not paginated.</summary>
    public static PaginationData KeepOnlyChapter(PaginationData existing, int chapterIndex)
    {
        var chapters = new SortedDictionary<int, IReadOnlyList<string>>();
        if (existing._chapters.TryGetValue(chapterIndex, out var pages))
            chapters[chapterIndex] = pages;
        return new PaginationData(chapters);
    }

    /// <summary>The 0-based page of the chapter whose start is the last at or before <paramref name="cfi"/>; -1 when unknown.</summary>
    public int ChapterLocalIndexOf(string cfi, int chapterIndex)
    {
        if (string.IsNullOrWhiteSpace(cfi) || !_chapters.TryGetValue(chapterIndex, out var pages) || pages.Count == 0)
            return -1;

        var index = 0;
        for (var i = 1; i < pages.Count; i++)
        {
            if (CfiFragment.CompareStrings(pages[i], cfi) > 0)
                break;
            index = i;
        }

        return index;
    }
}
