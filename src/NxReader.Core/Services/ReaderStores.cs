/*
 * Four JSON-file stores built on JsonFileStore: positions, bookmarks, read progress with a
 * pagination cache, and reading style. Each write or read-modify-write goes through the store's
 * lock, while plain reads do not. ReadProgressService also derives a whole-book percentage from
 * the read fragments and pagination.
 */
using NxReader.Core.Contracts;
using NxReader.Core.Models;

namespace NxReader.Core.Services;

/// <summary>Reading positions in <c>{DataDirectory}/positions/{bookId}.json</c>.</summary>
public sealed class ReadingPositionStore(NxReaderOptions options) : JsonFileStore(options, "positions"), IReadingPositionStore
{
    public Task<ReadingPosition?> GetAsync(string bookId) => ReadAsync<ReadingPosition>(bookId);

    public Task SetAsync(string bookId, ReadingPosition position, CancellationToken ct = default)
        => LockedAsync(() => WriteAsync(bookId, position));
}

/// <summary>Bookmarks in <c>{DataDirectory}/bookmarks/{bookId}.json</c>.</summary>
public sealed class BookmarkStore(NxReaderOptions options) : JsonFileStore(options, "bookmarks"), IBookmarkStore
{
    /// <summary>
    /// A missing file gives an empty list; entries are sorted by chapter and then by CFI with
    /// CfiFragment.CompareStrings, treating a null CFI as "".
    /// </summary>
    public async Task<IReadOnlyList<BookmarkEntry>> ListAsync(string bookId, CancellationToken ct = default)
        => (await ReadAsync<List<BookmarkEntry>>(bookId) ?? [])
            .OrderBy(b => b.ChapterIndex)
            .ThenBy(b => b.Cfi ?? "", Comparer<string>.Create(CfiFragment.CompareStrings))
            .ToList();

    public Task AddAsync(string bookId, BookmarkEntry bookmark, CancellationToken ct = default)
        => ChangeAsync(bookId, list => list.Add(bookmark));

    public Task UpdateAsync(string bookId, BookmarkEntry bookmark, CancellationToken ct)
        => ChangeAsync(bookId, list =>
        {
            // An unknown id leaves the list unchanged, but the file is still rewritten.
            var index = list.FindIndex(b => b.Id == bookmark.Id);
            if (index >= 0)
                list[index] = bookmark;
        });

    public Task DeleteAsync(string bookId, string bookmarkId, CancellationToken ct = default)
        => ChangeAsync(bookId, list => list.RemoveAll(b => b.Id == bookmarkId));

    /// <summary>
    /// Read, change and write run together under the lock, so concurrent changes through this
    /// instance do not drop each other's entries.
    /// </summary>
    private Task ChangeAsync(string bookId, Action<List<BookmarkEntry>> change)
        => LockedAsync(async () =>
        {
            var list = await ReadAsync<List<BookmarkEntry>>(bookId) ?? [];
            change(list);
            await WriteAsync(bookId, list);
        });
}

/// <summary>
/// Read fragments in <c>{DataDirectory}/progress/{bookId}.json</c>, and the pagination cache in
/// <c>{DataDirectory}/progress/{bookId}#{signatureHash}.json</c> (the signature beside the pagination).
/// </summary>
public sealed class ReadProgressService(NxReaderOptions options) : JsonFileStore(options, "progress"), IReadProgressService
{
    private sealed record CachedPagination(string SignatureJson, string PaginationJson);

    /// <summary>
    /// A missing file passes null to the CfiFragmentList constructor.
    /// </summary>
    public async Task<CfiFragmentList> GetFragmentsAsync(string bookId)
        => new(await ReadAsync<List<CfiFragment>>(bookId));

    public Task SaveFragmentsAsync(string bookId, CfiFragmentList fragments)
        => LockedAsync(() => WriteAsync(bookId, fragments.GetFragments()));

    public double ComputeOverallPercentage(CfiFragmentList fragments, PaginationData pagination)
    {
        // No pages gives 0 and avoids dividing by zero.
        if (pagination.TotalPages <= 0)
            return 0;

        // For each chapter range, the page indexes StartIndex to StartIndex+Count-1 pick CFIs from
        // AllCfis and the read ones are counted; 50 read pages out of TotalPages 200 gives 25.
        var read = pagination.ChapterRanges.Sum(chapter => Enumerable
            .Range(chapter.Value.StartIndex, chapter.Value.Count)
            .Count(page => fragments.IsRead(chapter.Key, pagination.AllCfis[page])));
        return read * 100.0 / pagination.TotalPages;
    }

    public async Task<string?> GetPaginationJsonBySignatureAsync(string bookId, string signatureHash)
        => (await ReadAsync<CachedPagination>(CacheKey(bookId, signatureHash)))?.PaginationJson;

    public Task SavePaginationJsonBySignatureAsync(string bookId, string signatureHash, string signatureJson, string paginationJson)
        => LockedAsync(() => WriteAsync(CacheKey(bookId, signatureHash), new CachedPagination(signatureJson, paginationJson)));

    public Task DeletePaginationJsonBySignatureAsync(string bookId, string signatureHash)
        => LockedAsync(() =>
        {
            Delete(CacheKey(bookId, signatureHash));
            return Task.CompletedTask;
        });

    /// <summary>
    /// "b1" with hash "abc" gives key "b1#abc", stored as "b1%23abc.json" in the same folder as the
    /// fragments.
    /// </summary>
    private static string CacheKey(string bookId, string signatureHash) => bookId + "#" + signatureHash;
}

/// <summary>The reading style in <c>{DataDirectory}/style/settings.json</c>.</summary>
public sealed class ReadingStyleService(NxReaderOptions options) : JsonFileStore(options, "style"), IReadingStyleService
{
    private const string Key = "settings";

    public event Action<object?>? SettingsChanged;

    /// <summary>
    /// A missing file gives ReadingStyleSettings.Default.
    /// </summary>
    public async Task<ReadingStyleSettings> LoadAsync() => await ReadAsync<ReadingStyleSettings>(Key) ?? ReadingStyleSettings.Default;

    public async Task SaveAsync(ReadingStyleSettings settings, object? sender)
    {
        await LockedAsync(() => WriteAsync(Key, settings));
        // Raised only after the write has finished, passing the caller's sender through.
        SettingsChanged?.Invoke(sender);
    }
}
