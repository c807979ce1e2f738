/*
 * Declares the per-book state shared between a reader and its sidebar. Every member is keyed by
 * book id, and StateChanged carries the id whose state changed. Getters and setters hold the book,
 * chapter, bookmarks, digest status and active tab. Sidebar actions flow the other way: Request
 * methods reach the handlers a reader registers through the Subscribe methods, each of which
 * returns an IDisposable for the subscriber to keep.
 */
using NxReader.Core.Models;

namespace NxReader.Blazor.Services;

/// <summary>The per-book state that the reader shares with its sidebar, and the sidebar's action relays.</summary>
public interface IReaderSidebarState
{
    /// <summary>Raised with the id of the book whose state changed.</summary>
    event Action<string>? StateChanged;

    void RetainBook(string bookId);

    void ReleaseBook(string bookId);

    BookInfo? GetBook(string bookId);

    int GetCurrentChapterIndex(string bookId);

    IReadOnlyList<BookmarkEntry> GetBookmarks(string bookId);

    ReaderDigest? GetCurrentDigest(string bookId);

    bool GetDigestLoading(string bookId);

    string? GetDigestError(string bookId);

    string? GetActiveTab(string bookId);

    void SetActiveTab(string bookId, string? tabId);

    string? GetActiveBookmarkId(string bookId);

    ReaderBookmarkJumpRequest? GetPendingBookmarkJump(string bookId);

    IReadOnlySet<string> GetViewportBookmarkIds(string bookId);

    /// <summary>
    /// The book and its chapter index are set in a single call; the book may be null.
    /// </summary>
    void SetBook(string bookId, BookInfo? book, int chapterIndex);

    void SetBookmarks(string bookId, IReadOnlyList<BookmarkEntry> bookmarks);

    void SetChapterIndex(string bookId, int index);

    void SetActiveBookmarkId(string bookId, string? bookmarkId);

    void SetPendingBookmarkJump(string bookId, ReaderBookmarkJumpRequest? bookmark);

    void SetViewportBookmarkIds(string bookId, IReadOnlySet<string> ids);

    /// <summary>
    /// The handler receives the chapter index to jump to and returns a Task, so the request can
    /// await the reader's work.
    /// </summary>
    IDisposable SubscribeJumpToChapter(string bookId, Func<int, Task> handler);

    IDisposable SubscribeJumpToBookmark(string bookId, Func<ReaderBookmarkJumpRequest, Task> handler);

    IDisposable SubscribeDeleteBookmark(string bookId, Func<string, Task> handler);

    Task RequestJumpToChapter(string bookId, int chapterIndex);

    Task RequestJumpToBookmark(string bookId, ReaderBookmarkJumpRequest bookmark);

    Task RequestDeleteBookmark(string bookId, string bookmarkId);

    Task RequestGenerateDigest(string bookId);
}
