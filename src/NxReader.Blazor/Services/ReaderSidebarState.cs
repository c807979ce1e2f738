using NxReader.Core.Models;

namespace NxReader.Blazor.Services;

/// <summary>
/// Immutable jump target passed to the reader when selecting a bookmark. It combines the
/// chapter entry with the bookmark anchor so existing single-chapter readers can fall back
/// to chapter jump while scroll readers can immediately select the exact DOM node.
/// </summary>
public readonly record struct ReaderBookmarkJumpRequest(string BookmarkId, int ChapterIndex, string Cfi);

/// <summary>
/// Per-book UI state shared by the unified reader shell and the content pages it hosts
/// (reader toolbar, chapter nav, bookmark panel). The shell creates entries when a book
/// opens; content pages react through <see cref="StateChanged"/> and retain/release the
/// entry for their own lifetime.
/// </summary>
public sealed class ReaderSidebarState : IReaderSidebarState
{
    /// <summary>
    /// Raised with the book id after writes and after an entry is removed. Handlers run
    /// synchronously inside the calling method.
    /// </summary>
    public event Action<string>? StateChanged;

    /// <summary>
    /// Read and written without locking, so calls must not race from several threads.
    /// </summary>
    private readonly Dictionary<string, BookState> _books = new();

    /// <summary>
    /// Every write creates the entry if it is missing. An entry made this way has a retain count of
    /// 0, and the first ReleaseBook removes it.
    /// </summary>
    private BookState GetOrCreate(string bookId)
    {
        if (!_books.TryGetValue(bookId, out var state))
        {
            state = new BookState();
            _books[bookId] = state;
        }

        return state;
    }

    /// <summary>
    /// Reads never create an entry. Missing books report 0, empty collections or null.
    /// </summary>
    private BookState? TryGet(string bookId) => _books.TryGetValue(bookId, out var s) ? s : null;

    // ---- lifecycle ----

    /// <summary>Content page calls this when it starts using the book entry.</summary>
    public void RetainBook(string bookId) => GetOrCreate(bookId).RetainCount++;

    /// <summary>Content page calls this when it stops using the book entry.</summary>
    public void ReleaseBook(string bookId)
    {
        // Unknown ids do nothing, so a release after removal is a no-op.
        if (!_books.TryGetValue(bookId, out var state)) return;
        // The count never goes below zero.
        if (state.RetainCount > 0) state.RetainCount--;
        if (state.RetainCount <= 0)
        {
            // All subscribed handlers are dropped with the entry, even those whose tokens are not
            // yet disposed.
            _books.Remove(bookId);
            StateChanged?.Invoke(bookId);
        }
    }

    // ---- reads ----

    public BookInfo? GetBook(string bookId) => TryGet(bookId)?.Book;
    /// <summary>
    /// Returns 0 both for chapter zero and for an unknown book.
    /// </summary>
    public int GetCurrentChapterIndex(string bookId) => TryGet(bookId)?.CurrentChapterIndex ?? 0;
    public IReadOnlyList<BookmarkEntry> GetBookmarks(string bookId) => TryGet(bookId)?.Bookmarks ?? Array.Empty<BookmarkEntry>();
    public IReadOnlyList<ReaderNote> GetNotes(string bookId) => TryGet(bookId)?.Notes ?? Array.Empty<ReaderNote>();
    public IReadOnlyList<ReaderHighlight> GetHighlights(string bookId) => TryGet(bookId)?.Highlights ?? Array.Empty<ReaderHighlight>();
    public ReaderDigest? GetCurrentDigest(string bookId) => TryGet(bookId)?.CurrentDigest;
    public bool GetDigestLoading(string bookId) => TryGet(bookId)?.DigestLoading ?? false;
    public string? GetDigestError(string bookId) => TryGet(bookId)?.DigestError;
    public string? GetActiveTab(string bookId) => TryGet(bookId)?.ActiveTab;
    public string? GetActiveBookmarkId(string bookId) => TryGet(bookId)?.ActiveBookmarkId;
    public ReaderBookmarkJumpRequest? GetPendingBookmarkJump(string bookId) => TryGet(bookId)?.PendingBookmarkJump;
    public IReadOnlySet<string> GetViewportBookmarkIds(string bookId) => TryGet(bookId)?.ViewportBookmarkIds ?? EmptySet;
    public IReadOnlySet<string> GetViewportHighlightIds(string bookId) => TryGet(bookId)?.ViewportHighlightIds ?? EmptySet;
    private static readonly IReadOnlySet<string> EmptySet = new HashSet<string>();

    // ---- writes (the shell calls these) ----

    /// <summary>Refreshes the per-book metadata (book, chapter index) and resets derived state.</summary>
    public void SetBook(string bookId, BookInfo? book, int chapterIndex)
    {
        // Digest fields are reset. Bookmarks, notes, highlights, tab and viewport ids are left as
        // they are.
        var state = GetOrCreate(bookId);
        state.Book = book;
        state.CurrentChapterIndex = chapterIndex;
        state.CurrentDigest = null;
        state.DigestLoading = false;
        state.DigestError = null;
        StateChanged?.Invoke(bookId);
    }

    /// <summary>
    /// There is no equality check here or in the other collection setters, so passing the same list
    /// again still raises StateChanged.
    /// </summary>
    public void SetBookmarks(string bookId, IReadOnlyList<BookmarkEntry> bookmarks)
    {
        GetOrCreate(bookId).Bookmarks = bookmarks;
        StateChanged?.Invoke(bookId);
    }

    public void SetNotes(string bookId, IReadOnlyList<ReaderNote> notes)
    {
        GetOrCreate(bookId).Notes = notes;
        StateChanged?.Invoke(bookId);
    }

    public void SetHighlights(string bookId, IReadOnlyList<ReaderHighlight> highlights)
    {
        GetOrCreate(bookId).Highlights = highlights;
        StateChanged?.Invoke(bookId);
    }

    public void SetDigest(string bookId, ReaderDigest? digest, bool loading, string? error)
    {
        var state = GetOrCreate(bookId);
        state.CurrentDigest = digest;
        state.DigestLoading = loading;
        state.DigestError = error;
        StateChanged?.Invoke(bookId);
    }

    public void SetChapterIndex(string bookId, int index)
    {
        GetOrCreate(bookId).CurrentChapterIndex = index;
        StateChanged?.Invoke(bookId);
    }

    /// <summary>
    /// Persists the reader-internal sidebar tab so navigating away and back keeps it;
    /// the child reads this back on (re)initialize.
    /// </summary>
    public void SetActiveTab(string bookId, string? tabId)
    {
        var state = GetOrCreate(bookId);
        // An unchanged value returns early without raising StateChanged.
        if (state.ActiveTab == tabId) return;
        state.ActiveTab = tabId;
        StateChanged?.Invoke(bookId);
    }

    public void SetActiveBookmarkId(string bookId, string? bookmarkId)
    {
        var state = GetOrCreate(bookId);
        if (state.ActiveBookmarkId == bookmarkId)
            return;
        state.ActiveBookmarkId = bookmarkId;
        StateChanged?.Invoke(bookId);
    }

    public void SetPendingBookmarkJump(string bookId, ReaderBookmarkJumpRequest? bookmark)
    {
        var state = GetOrCreate(bookId);
        // Record struct equality compares id, chapter and CFI, so repeating an identical jump does
        // not notify.
        if (state.PendingBookmarkJump == bookmark)
            return;
        state.PendingBookmarkJump = bookmark;
        StateChanged?.Invoke(bookId);
    }

    public void SetViewportBookmarkIds(string bookId, IReadOnlySet<string> ids)
    {
        GetOrCreate(bookId).ViewportBookmarkIds = ids;
        StateChanged?.Invoke(bookId);
    }

    public void SetViewportHighlightIds(string bookId, IReadOnlySet<string> ids)
    {
        GetOrCreate(bookId).ViewportHighlightIds = ids;
        StateChanged?.Invoke(bookId);
    }

    // ---- action relay ----
    // These are imperative actions fired by the sidebar (content page) and implemented by the
    // active reader (shell). Handlers are registered per book and removed by disposing the
    // returned token.

    public IDisposable SubscribeJumpToChapter(string bookId, Func<int, Task> handler)
        => Subscribe(bookId, s => s.JumpToChapterHandlers, handler);

    /// <summary>
    /// Updates the index and clears any pending bookmark jump before handlers run, so a chapter
    /// jump supersedes a bookmark jump. StateChanged fires at most once.
    /// </summary>
    public Task RequestJumpToChapter(string bookId, int chapterIndex)
    {
        var state = GetOrCreate(bookId);
        var changed = false;
        if (state.CurrentChapterIndex != chapterIndex)
        {
            state.CurrentChapterIndex = chapterIndex;
            changed = true;
        }
        if (state.PendingBookmarkJump.HasValue)
        {
            state.PendingBookmarkJump = null;
            changed = true;
        }
        if (changed)
            StateChanged?.Invoke(bookId);
        // The entry is looked up again because a StateChanged handler may have removed it. With no
        // entry or no handlers, the returned task is already complete.
        return InvokeAllAsync(TryGet(bookId)?.JumpToChapterHandlers, h => h(chapterIndex));
    }

    public IDisposable SubscribeJumpToBookmark(string bookId, Func<ReaderBookmarkJumpRequest, Task> handler)
        => Subscribe(bookId, s => s.JumpToBookmarkHandlers, handler);

    /// <summary>
    /// The pending jump is stored before handlers run, so they can read it back. A blank bookmark
    /// id leaves the active bookmark unchanged.
    /// </summary>
    public Task RequestJumpToBookmark(string bookId, ReaderBookmarkJumpRequest bookmark)
    {
        SetPendingBookmarkJump(bookId, bookmark);
        if (!string.IsNullOrWhiteSpace(bookmark.BookmarkId))
            SetActiveBookmarkId(bookId, bookmark.BookmarkId);
        return InvokeAllAsync(TryGet(bookId)?.JumpToBookmarkHandlers, h => h(bookmark));
    }

    public IDisposable SubscribeDeleteBookmark(string bookId, Func<string, Task> handler)
        => Subscribe(bookId, s => s.DeleteBookmarkHandlers, handler);

    /// <summary>
    /// Changes no state. Unknown books or books without subscribers complete immediately.
    /// </summary>
    public Task RequestDeleteBookmark(string bookId, string bookmarkId)
        => InvokeAllAsync(TryGet(bookId)?.DeleteBookmarkHandlers, h => h(bookmarkId));

    public IDisposable SubscribeJumpToNote(string bookId, Func<ReaderNote, Task> handler)
        => Subscribe(bookId, s => s.JumpToNoteHandlers, handler);

    public Task RequestJumpToNote(string bookId, ReaderNote note)
        => InvokeAllAsync(TryGet(bookId)?.JumpToNoteHandlers, h => h(note));

    public IDisposable SubscribeJumpToHighlight(string bookId, Func<ReaderHighlight, Task> handler)
        => Subscribe(bookId, s => s.JumpToHighlightHandlers, handler);

    public Task RequestJumpToHighlight(string bookId, ReaderHighlight highlight)
        => InvokeAllAsync(TryGet(bookId)?.JumpToHighlightHandlers, h => h(highlight));

    public IDisposable SubscribeGenerateDigest(string bookId, Func<Task> handler)
        => Subscribe(bookId, s => s.GenerateDigestHandlers, handler);

    public Task RequestGenerateDigest(string bookId)
        => InvokeAllAsync(TryGet(bookId)?.GenerateDigestHandlers, h => h());

    /// <summary>
    /// Fully removes a book entry and notifies, regardless of the retain count.
    /// </summary>
    public void RemoveBook(string bookId)
    {
        // Notifies only when an entry actually existed.
        if (_books.Remove(bookId))
            StateChanged?.Invoke(bookId);
    }

    /// <summary>
    /// Registers a handler in the book's per-instance list; disposing the returned token removes
    /// it. <see cref="RemoveBook"/> drops the whole list.
    /// </summary>
    private IDisposable Subscribe<THandler>(string bookId, Func<BookState, List<THandler>> selector, THandler handler)
        where THandler : class
    {
        // The token captures this list itself. Disposing it after RemoveBook edits a detached list
        // and leaves any new entry for the same id untouched.
        var handlers = selector(GetOrCreate(bookId));
        handlers.Add(handler);
        // List.Remove drops only the first equal delegate, so a handler subscribed twice needs
        // both tokens disposed.
        return new Subscription(() => handlers.Remove(handler));
    }

    private static async Task InvokeAllAsync<THandler>(IReadOnlyList<THandler>? handlers, Func<THandler, Task> invoke)
    {
        if (handlers is not { Count: > 0 })
            return;
        // The snapshot lets handlers subscribe or unsubscribe during dispatch. Handlers run one
        // after another, and an exception stops the remaining ones.
        foreach (var handler in handlers.ToArray())
            await invoke(handler);
    }

    private sealed class Subscription : IDisposable
    {
        private Action? _dispose;

        public Subscription(Action dispose) => _dispose = dispose;

        /// <summary>
        /// Exchange makes Dispose idempotent, even across threads; only the first call removes the
        /// handler.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }

    private sealed class BookState
    {
        public int RetainCount { get; set; }
        public BookInfo? Book { get; set; }
        public int CurrentChapterIndex { get; set; }
        public IReadOnlyList<BookmarkEntry> Bookmarks { get; set; } = Array.Empty<BookmarkEntry>();
        public IReadOnlyList<ReaderNote> Notes { get; set; } = Array.Empty<ReaderNote>();
        public IReadOnlyList<ReaderHighlight> Highlights { get; set; } = Array.Empty<ReaderHighlight>();
        public ReaderDigest? CurrentDigest { get; set; }
        public bool DigestLoading { get; set; }
        public string? DigestError { get; set; }
        public string? ActiveTab { get; set; }
        public string? ActiveBookmarkId { get; set; }
        public ReaderBookmarkJumpRequest? PendingBookmarkJump { get; set; }
        public IReadOnlySet<string> ViewportBookmarkIds { get; set; } = new HashSet<string>();
        public IReadOnlySet<string> ViewportHighlightIds { get; set; } = new HashSet<string>();

        // Per-instance action handlers (see Subscribe*/Request* on ReaderSidebarState).
        public List<Func<int, Task>> JumpToChapterHandlers { get; } = new();
        public List<Func<ReaderBookmarkJumpRequest, Task>> JumpToBookmarkHandlers { get; } = new();
        public List<Func<string, Task>> DeleteBookmarkHandlers { get; } = new();
        public List<Func<ReaderNote, Task>> JumpToNoteHandlers { get; } = new();
        public List<Func<ReaderHighlight, Task>> JumpToHighlightHandlers { get; } = new();
        public List<Func<Task>> GenerateDigestHandlers { get; } = new();
    }
}
