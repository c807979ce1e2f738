using NxReader.Core.Models;

namespace NxReader.Core.Contracts;

/// <summary>Books and their chapter HTML.</summary>
public interface IBookContentProvider
{
    /// <summary>The book; null when it is not available.</summary>
    Task<BookInfo?> GetBookAsync(string bookId);

    /// <summary>The chapter's HTML; null when the book or the chapter is not available.</summary>
    Task<string?> GetChapterHtmlAsync(string bookId, int chapterIndex);
}

public interface IReadingPositionStore
{
    Task<ReadingPosition?> GetAsync(string bookId);

    Task SetAsync(string bookId, ReadingPosition position, CancellationToken ct = default);
}

public interface IBookmarkStore
{
    /// <summary>The book's bookmarks in chapter, then CFI order.</summary>
    Task<IReadOnlyList<BookmarkEntry>> ListAsync(string bookId, CancellationToken ct = default);

    Task AddAsync(string bookId, BookmarkEntry bookmark, CancellationToken ct = default);

    Task UpdateAsync(string bookId, BookmarkEntry bookmark, CancellationToken ct);

    Task DeleteAsync(string bookId, string bookmarkId, CancellationToken ct = default);
}

/// <summary>Read ranges and the pagination cache of each book.</summary>
public interface IReadProgressService
{
    Task<CfiFragmentList> GetFragmentsAsync(string bookId);

    Task SaveFragmentsAsync(string bookId, CfiFragmentList fragments);

    /// <summary>The share (0 to 100) of the pagination's pages that read fragments cover.</summary>
    double ComputeOverallPercentage(CfiFragmentList fragments, PaginationData pagination);

    Task<string?> GetPaginationJsonBySignatureAsync(string bookId, string signatureHash);

    Task SavePaginationJsonBySignatureAsync(string bookId, string signatureHash, string signatureJson, string paginationJson);

    Task DeletePaginationJsonBySignatureAsync(string bookId, string signatureHash);
}

public interface IReadingStyleService
{
    /// <summary>Raised after a save, with the object that saved.</summary>
    event Action<object?> SettingsChanged;

    Task<ReadingStyleSettings> LoadAsync();

    Task SaveAsync(ReadingStyleSettings settings, object? sender);
}

public interface IFontService
{
    /// <summary>Font key → CSS font family of the fonts offered for <paramref name="language"/>.</summary>
    List<KeyValuePair<string, string>> GetFontFamilyList(string? language);

    /// <summary>The CSS font family of the key; null for the original font.</summary>
    string? GetFontFamilyCss(string? language, string? fontKey);
}

public interface IReaderShellViewportHost
{
    Task OnViewportChangedAsync(string contentType, string contentId, int chapterIndex, CancellationToken ct = default);
}

/// <summary>How a reader route was left.</summary>
public enum ReaderShellRouteExitDisposition
{
    ReturnedToMain,
    RestoredViaBrowserHistory
}

/// <summary>The host's routes and global pages, as the reader shell drives them.</summary>
public interface IReaderShellNavigationHost
{
    void BeginRouteExit(string contentType, string contentId, ReaderShellRouteExitDisposition disposition);

    Task NavigateToDefaultRouteAsync(string contentType, string contentId, CancellationToken ct = default);

    Task CloseAsync(string contentType, string contentId, CancellationToken ct = default);

    Task SyncChapterRouteAsync(string contentType, string contentId, int chapterIndex, bool replace, CancellationToken ct = default);
}

/// <summary>Chapter digests: a cache and a generator (an AI service).</summary>
public interface IReaderDigestProvider
{
    Task<ReaderDigest?> GetAsync(string readerBookId, int chapterIndex, CancellationToken ct);

    Task<ReaderDigest?> GenerateAsync(ReaderDigestGenerateRequest request, CancellationToken ct);
}

public interface IReaderDigestWorkflow
{
    Task<ReaderDigestWorkflowResult> GenerateAsync(ReaderDigestWorkflowRequest request, CancellationToken ct = default);
}
