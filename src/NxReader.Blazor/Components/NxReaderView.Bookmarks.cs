/*
 * Handles chapter jumps and bookmark management for the reader view. A chapter jump resets all
 * per-chapter viewport and bookmark state, saves the new chapter's starting position and reloads
 * bookmarks from BookmarkStore. Adding or toggling a bookmark works the same way each time: it
 * asks the JS bridge for the visible CFI range, matches an existing bookmark or creates a
 * BookmarkEntry, persists it, and mirrors the list into SidebarState. Whether a bookmark is "on
 * the current page" is decided by comparing chapter-local page indices from _paginationData, or by
 * exact CFI equality when that data is absent. _bookmarkMutationInFlight keeps add and toggle
 * calls from overlapping.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Blazor.Services;

namespace NxReader.Blazor.Components;

/// <summary>
/// Blazor 书籍阅读视图。
/// </summary>
public partial class NxReaderView : ComponentBase, IDisposable
{
    // ── 翻章 ──

    private async Task JumpToChapterAsync(int index)
    {
        // 跨章前先停止朗读。
        if (ReadAloudPlugin is { IsPlaying: true } or { IsPaused: true })
        {
            // Read-aloud is stopped whether it is playing or paused, before any chapter state
            // changes.
            await StopReadAloud();
        }

        ActivePanel = ReaderPanel.None;

        // 先记录翻页方向（用于动画），等 Blazor 重渲染后触发动画
        _transitionDir = index > ChapterIndex ? "left" : "right";

        // 尽力让 Blazor 立即提交 _transitionDir 到 DOM
        try { StateHasChanged(); }
        catch (InvalidOperationException) { }

        // 让出控制权：由于 _transitionDir 已经被设置，下次重渲染时
        // 动画就能感知到方向。
        await Task.Yield();

        // 之后才更新章节索引——这会触发重渲染
        ChapterIndex = index;
        // Every field below describes the old chapter's viewport. If any were left in place, the
        // bookmark indicator and sidebar would briefly show the previous chapter's state against
        // the new one.
        _loadedChapterIndex = index;
        _pendingSidebarTarget = null;
        _pendingPagedNavigation = null;
        _isCurrentPageBookmarked = false;
        _viewportStartCfi = null;
        _viewportEndCfi = null;
        _viewportBookmarks = null;
        _viewportCfiInitialized = false;
        _bookmarkStateNotified = false;
        _previousViewportCfis = new HashSet<string>();
        // Not awaited, so the bookmark-state notification does not hold up the OnChapterChanged
        // callback on the next line.
        _ = OnBookmarkStateChanged.InvokeAsync(false);
        await OnChapterChanged.InvokeAsync(index);
        _skipCfi = true;
        _stylesApplied = false;
        _isLoading = true;
        // Incremented on every jump, so each chapter load gets its own generation number.
        _loadGeneration++;
        // Reprioritising only happens once background pagination has started; the bridge call is
        // not awaited.
        if (_backgroundPaginationStarted)
        {
            // 用户跨章时把目标章加入优先队列
            _ = JsBridge.PrioritizeBackgroundChapterAsync(index);
        }
        // Clearing Book, HtmlContent and the srcdoc empties the view, while the two flags below
        // mark that a load is now pending.
        Book = null;
        HtmlContent = null;
        _contentViewSrcdoc = "";
        StatusMessage = null;
        _jumpTriggeredLoad = true;
        _pendingLoad = true;
        // Reset to -1 for the incoming chapter.
        _currentChapterPaginationGeneration = -1;

        // Sidebar updates happen only when a sidebar state exists and BookId is non-blank.
        // Viewport bookmark ids are cleared, and the active id becomes whatever
        // GetPendingBookmarkIdForChapter returns for the target index.
        if (SidebarState is not null && !string.IsNullOrWhiteSpace(BookId))
        {
            SidebarState.SetChapterIndex(BookId, ChapterIndex);
            SidebarState.SetViewportBookmarkIds(BookId, new HashSet<string>());
            SidebarState.SetActiveBookmarkId(BookId, GetPendingBookmarkIdForChapter(index));
        }

        // 跨章时保存一次新章起点位置。
        await PositionStore.SetAsync(
            BookId,
            CreateReadingPosition(ChapterIndex, cfi: null, pageNumber: 1),
            CancellationToken.None);

        // The list is always reloaded from the store here, even if it is already cached, and only
        // after the new position has been saved.
        var bookmarks = await BookmarkStore.ListAsync(BookId, CancellationToken.None);
        Bookmarks = bookmarks.ToList();
        if (SidebarState is not null && !string.IsNullOrWhiteSpace(BookId))
        {
            SidebarState.SetBookmarks(BookId, Bookmarks);
        }

        // 翻章时也刷新一次 UI
        try { StateHasChanged(); }
        catch (InvalidOperationException) { }
    }

    // ── 书签操作 ──

    public async Task AddBookmarkAsync()
    {
        // Re-entrancy guard: a second call made while awaits are still pending returns at once.
        // The flag is cleared in finally, so an exception cannot leave bookmarking locked.
        if (_bookmarkMutationInFlight)
        {
            return;
        }

        _bookmarkMutationInFlight = true;

        try
        {
            await EnsureBookmarksLoadedAsync();
            // The viewport range and bookmark state are refreshed before the CFI is resolved, so
            // the lookup uses the page that is actually visible.
            await RefreshViewportBookmarkContextAsync(updateBookmarkState: true);

            // Up to 8 tries, 150 ms apart, because the frame may not report a CFI until layout
            // settles.
            var cfi = await ResolveCurrentBookmarkCfiWithRetryAsync();
            // With a non-blank CFI this matches a same-chapter bookmark at exactly that CFI. With
            // a blank CFI it matches a chapter-level bookmark that has no CFI. Either way, no
            // duplicate is created.
            var existingBookmark = FindBookmarkByCurrentLocation(cfi);
            if (existingBookmark is not null)
            {
                _isCurrentPageBookmarked = true;
                await OnBookmarkStateChanged.InvokeAsync(true);

                if (!string.IsNullOrWhiteSpace(existingBookmark.Cfi))
                {
                    await CueBookmarkAsync(existingBookmark.Cfi);
                }

                await RequestStateHasChangedAsync();
                return;
            }

            // No CFI could be resolved and nothing matched, so nothing is stored; only the
            // indicator state is recomputed.
            if (string.IsNullOrWhiteSpace(cfi))
            {
                await UpdateBookmarkStateFromCfiAsync();
                await RequestStateHasChangedAsync();
                return;
            }

            // Up to 120 characters of text at the CFI, or the chapter title as a fallback.
            var snippet = await BuildBookmarkSnippetAsync(cfi);

            // "N" formats the GUID as 32 hex digits without hyphens; the timestamp is in UTC.
            var bookmark = new BookmarkEntry(
                Id: Guid.NewGuid().ToString("N"),
                BookId: BookId,
                ChapterIndex: ChapterIndex,
                Cfi: cfi,
                Note: snippet,
                CreatedAt: DateTimeOffset.UtcNow);

            await BookmarkStore.AddAsync(BookId, bookmark, CancellationToken.None);
            // The list is reloaded from the store instead of being appended locally, so Bookmarks
            // and the sidebar match what was persisted.
            await RefreshBookmarksAsync();
            await UpdateBookmarkStateFromCfiAsync();

            _isCurrentPageBookmarked = true;
            await OnBookmarkStateChanged.InvokeAsync(true);

            if (!string.IsNullOrWhiteSpace(cfi))
            {
                await CueBookmarkAsync(cfi);
            }

            await RequestStateHasChangedAsync();
            // Set after the re-render request, so the message appears on the next render.
            StatusMessage = L("Reader.BookmarkAdded");
        }
        finally
        {
            _bookmarkMutationInFlight = false;
        }
    }

    /// <summary>
    /// If the viewport already holds bookmarks, all of them are deleted. Otherwise this follows
    /// AddBookmarkAsync's add path, without the status message. It does nothing while no Book is
    /// loaded.
    /// </summary>
    public async Task ToggleBookmarkAsync()
    {
        if (_bookmarkMutationInFlight) return;
        if (Book is null) return;

        _bookmarkMutationInFlight = true;

        try
        {
            await EnsureBookmarksLoadedAsync();
            await RefreshViewportBookmarkContextAsync(updateBookmarkState: true);
            // _viewportBookmarks reflects the refresh on the line above.
            if (_viewportBookmarks is { Count: > 0 })
            {
                // The indicator is cleared and re-rendered before the deletions run, so the UI
                // responds before the store round-trips finish.
                _isCurrentPageBookmarked = false;
                await OnBookmarkStateChanged.InvokeAsync(false);
                await RequestStateHasChangedAsync();

                // Deleting from the store does not modify _viewportBookmarks, so iterating it here
                // is unaffected.
                foreach (var bookmark in _viewportBookmarks)
                {
                    await BookmarkStore.DeleteAsync(BookId, bookmark.Id, CancellationToken.None);
                }
            }
            else
            {
                var cfi = await ResolveCurrentBookmarkCfiWithRetryAsync();
                var existingBookmark = FindBookmarkByCurrentLocation(cfi);
                if (existingBookmark is not null)
                {
                    _isCurrentPageBookmarked = true;
                    await OnBookmarkStateChanged.InvokeAsync(true);

                    if (!string.IsNullOrWhiteSpace(existingBookmark.Cfi))
                    {
                        await CueBookmarkAsync(existingBookmark.Cfi);
                    }

                    await RequestStateHasChangedAsync();
                    // Returning inside try skips the final reload below, but finally still clears
                    // the in-flight flag.
                    return;
                }

                if (string.IsNullOrWhiteSpace(cfi))
                {
                    await UpdateBookmarkStateFromCfiAsync();
                    await RequestStateHasChangedAsync();
                    return;
                }

                var snippet = await BuildBookmarkSnippetAsync(cfi);

                var bookmark = new BookmarkEntry(
                    Id: Guid.NewGuid().ToString("N"),
                    BookId: BookId,
                    ChapterIndex: ChapterIndex,
                    Cfi: cfi,
                    Note: snippet,
                    CreatedAt: DateTimeOffset.UtcNow);

                await BookmarkStore.AddAsync(BookId, bookmark, CancellationToken.None);
                _isCurrentPageBookmarked = true;
                await OnBookmarkStateChanged.InvokeAsync(true);

                if (!string.IsNullOrWhiteSpace(cfi))
                {
                    await CueBookmarkAsync(cfi);
                }

                await RequestStateHasChangedAsync();
            }
            // After either a delete or an add, the list is reloaded from the store and the state
            // recomputed from the live viewport.
            await RefreshBookmarksAsync();
            await UpdateBookmarkStateFromCfiAsync();
            await RequestStateHasChangedAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged to stderr and not rethrown, so the UI caller never sees them.
            Console.Error.WriteLine($"[ToggleBookmark] {ex}");
        }
        finally
        {
            _bookmarkMutationInFlight = false;
        }
    }

    /// <summary>
    /// Reloads only when the cache is null or empty. A non-empty cached list is kept as is, while
    /// an empty store is queried again on every call.
    /// </summary>
    private async Task EnsureBookmarksLoadedAsync()
    {
        if (Bookmarks is null || Bookmarks.Count == 0)
        {
            await RefreshBookmarksAsync();
        }
    }

    private async Task RefreshBookmarksAsync()
    {
        var bookmarks = await BookmarkStore.ListAsync(BookId, CancellationToken.None);
        Bookmarks = bookmarks.ToList();
        // Replaces the whole list and pushes it to the sidebar.
        SidebarState.SetBookmarks(BookId, Bookmarks);
    }

    /// <summary>
    /// Rewrites the stored Note of this chapter's bookmarks to the text now found at their CFI. It
    /// runs once per "BookId:ChapterIndex" key (e.g. "book1:3"), because HashSet.Add returns false
    /// when the key was already recorded.
    /// </summary>
    private async Task EnsureCurrentChapterBookmarkSnippetsRepairedAsync()
    {
        if (Bookmarks is null || Bookmarks.Count == 0)
        {
            return;
        }

        var repairKey = $"{BookId}:{ChapterIndex}";
        if (!_bookmarkSnippetRepairedChapters.Add(repairKey))
        {
            return;
        }

        // Chapter-level bookmarks without a CFI have no text to re-read, so they are left alone.
        var bookmarksNeedingRepair = Bookmarks
            .Where(bookmark => bookmark.ChapterIndex == ChapterIndex && !string.IsNullOrWhiteSpace(bookmark.Cfi))
            .ToList();

        if (bookmarksNeedingRepair.Count == 0)
        {
            return;
        }

        var repairedAny = false;
        foreach (var bookmark in bookmarksNeedingRepair)
        {
            var snippet = await BuildBookmarkSnippetAsync(bookmark.Cfi);
            // BuildBookmarkSnippetAsync already falls back to the chapter title, so a blank result
            // means even that was unavailable.
            if (string.IsNullOrWhiteSpace(snippet))
            {
                continue;
            }

            var normalizedExisting = NormalizeBookmarkSnippet(bookmark.Note);
            var normalizedSnippet = NormalizeBookmarkSnippet(snippet);
            // Whitespace-only differences do not trigger a store write.
            if (normalizedExisting == normalizedSnippet)
            {
                continue;
            }

            // The record copy changes only Note.
            var updatedBookmark = bookmark with { Note = snippet };
            await BookmarkStore.UpdateAsync(BookId, updatedBookmark, CancellationToken.None);

            // Patches the local list in place by ordinal Id match, instead of reloading it from
            // the store.
            var existingIndex = Bookmarks.FindIndex(bm => string.Equals(bm.Id, updatedBookmark.Id, StringComparison.Ordinal));
            if (existingIndex >= 0)
            {
                Bookmarks[existingIndex] = updatedBookmark;
            }

            repairedAny = true;
        }

        // The sidebar is pushed only when at least one note actually changed.
        if (!repairedAny)
        {
            return;
        }

        SidebarState.SetBookmarks(BookId, Bookmarks);
    }

    /// <summary>
    /// Collapses every whitespace run into a single space and trims the ends, e.g. "  a\n\tb  "
    /// becomes "a b". A null separator array tells Split to split on whitespace.
    /// </summary>
    private static string NormalizeBookmarkSnippet(string? snippet)
    {
        if (string.IsNullOrWhiteSpace(snippet))
        {
            return string.Empty;
        }

        return string.Join(
            " ",
            snippet.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Prefers the viewport start from the range query, then falls back to GetCurrentCfiAsync. A
    /// fallback hit is cached as the start, and as the end only when no end is set. Any exception
    /// yields null.
    /// </summary>
    private async Task<string?> ResolveCurrentBookmarkCfiAsync()
    {
        await RefreshViewportBookmarkContextAsync(updateBookmarkState: false);

        if (!string.IsNullOrWhiteSpace(_viewportStartCfi))
        {
            return _viewportStartCfi;
        }

        try
        {
            var cfi = await JsBridge.GetCurrentCfiAsync(_frameId);
            if (!string.IsNullOrWhiteSpace(cfi))
            {
                _viewportStartCfi = cfi;
                _viewportEndCfi ??= cfi;
            }

            return cfi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// With the defaults there are at most 8 calls and 7 delays of 150 ms, about 1.05 s of waiting.
    /// </summary>
    private async Task<string?> ResolveCurrentBookmarkCfiWithRetryAsync(int attempts = 8, int delayMs = 150)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var cfi = await ResolveCurrentBookmarkCfiAsync();
            if (!string.IsNullOrWhiteSpace(cfi))
            {
                return cfi;
            }

            // Bookmarks already in view end the retries early with null. In ToggleBookmarkAsync
            // that situation is handled before this call, by the delete branch.
            if (_viewportBookmarks is { Count: > 0 })
            {
                return null;
            }

            // There is no delay after the last attempt.
            if (attempt < attempts - 1)
            {
                await Task.Delay(delayMs);
            }
        }

        return null;
    }

    /// <summary>
    /// A blank start leaves the previous viewport fields untouched. A blank end falls back to the
    /// start, so a one-point range is allowed.
    /// </summary>
    private async Task RefreshViewportBookmarkContextAsync(bool updateBookmarkState)
    {
        try
        {
            var (visibleStart, visibleEnd) = await JsBridge.GetViewportCfiRangeAsync(_frameId);
            if (string.IsNullOrWhiteSpace(visibleStart))
            {
                return;
            }

            _viewportStartCfi = visibleStart;
            _viewportEndCfi = string.IsNullOrWhiteSpace(visibleEnd) ? visibleStart : visibleEnd;

            // In paged modes with a ready, non-empty chapter range, the page number is derived
            // from the start CFI. Example: local index 4 in a 10-page chapter gives page 5 of 10,
            // and the clamp keeps the page within 1..Count.
            if (UsesPagedChapterNavigation()
                && IsChapterPaginationReady(ChapterIndex)
                && _paginationData is not null
                && _paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var range)
                && range.Count > 0)
            {
                // 从分页缓存用 CFI 查本地索引，命中时更新当前页号。
                var startLocalIndex = _paginationData.ChapterLocalIndexOf(_viewportStartCfi, ChapterIndex);
                if (startLocalIndex >= 0)
                {
                    _chapterPage = Math.Clamp(startLocalIndex + 1, 1, range.Count);
                    _chapterTotalPages = range.Count;
                    // The scrubber is not overwritten while the user is dragging it.
                    if (!_isScrubbing)
                    {
                        _scrubberValue = CalculateCurrentPercentage();
                    }
                }
            }

            // Bridge and lookup failures are swallowed; the fields keep whatever was assigned
            // before the failure.
            if (updateBookmarkState)
            {
                await UpdateBookmarkStateFromCfiAsync();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ordinal CFI match within the current chapter only. A blank CFI selects the first
    /// chapter-level bookmark instead.
    /// </summary>
    private BookmarkEntry? FindBookmarkByCurrentLocation(string? cfi)
    {
        if (Bookmarks is null || Bookmarks.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(cfi))
        {
            return Bookmarks.FirstOrDefault(bm =>
                bm.ChapterIndex == ChapterIndex
                && !string.IsNullOrWhiteSpace(bm.Cfi)
                && string.Equals(bm.Cfi, cfi, StringComparison.Ordinal));
        }

        return Bookmarks.FirstOrDefault(bm => bm.ChapterIndex == ChapterIndex && string.IsNullOrWhiteSpace(bm.Cfi));
    }

    /// <summary>
    /// Any failure while reading text leaves the snippet null, which then falls through to the
    /// chapter-title fallback.
    /// </summary>
    private async Task<string?> BuildBookmarkSnippetAsync(string? cfi)
    {
        string? snippet = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(cfi))
            {
                snippet = await GetTextAtCfiAsync(cfi, 120);
            }
            else
            {
                var resolvedCfi = await ResolveCurrentBookmarkCfiAsync();
                if (!string.IsNullOrWhiteSpace(resolvedCfi))
                {
                    snippet = await GetTextAtCfiAsync(resolvedCfi, 120);
                }
            }
        }
        catch
        {
        }

        // The Count check keeps the title lookup within the chapter list.
        if (string.IsNullOrWhiteSpace(snippet) && Book is not null && Book.Chapters.Count > ChapterIndex)
        {
            snippet = Book.Chapters[ChapterIndex].Title;
        }

        return snippet;
    }

    /// <summary>
    /// InvokeAsync dispatches the render onto the component's synchronization context.
    /// InvalidOperationException turns into a completed task, so callers can always await this.
    /// </summary>
    private Task RequestStateHasChangedAsync()
    {
        try { return InvokeAsync(StateHasChanged); }
        catch (InvalidOperationException) { return Task.CompletedTask; }
    }

    private bool UsesPagedChapterNavigation()
    {
        var effective = EffectiveScrollMode;
        // Only these two scroll-mode strings count as paged navigation.
        return effective == "h-paged" || effective == "v-paged";
    }

    /// <summary>
    /// Returns a page only in paged modes and only when it is positive. Example: scroll mode gives
    /// null; a page of 0 gives null; no argument uses _chapterPage.
    /// </summary>
    private int? GetPersistedPageNumber(int? pageNumber = null)
    {
        if (!UsesPagedChapterNavigation())
        {
            return null;
        }

        var resolvedPage = pageNumber ?? _chapterPage;
        return resolvedPage > 0 ? resolvedPage : null;
    }

    /// <summary>
    /// Each call stamps the position with the current UTC time.
    /// </summary>
    private ReadingPosition CreateReadingPosition(int chapterIndex, string? cfi = null, int? pageNumber = null)
        => new(
            BookId: BookId,
            ChapterIndex: chapterIndex,
            Cfi: cfi,
            UpdatedAt: DateTimeOffset.UtcNow,
            PageNumber: GetPersistedPageNumber(pageNumber));

    /// <summary>
    /// The JS page jump happens in every mode, but local page tracking and bookmark sync happen
    /// only in paged modes. Math.Max only raises values below 1 to 1.
    /// </summary>
    private async Task NavigateToChapterPageAsync(int pageNumber)
    {
        await JsBridge.GotoChapterPageAsync(_frameId, pageNumber);

        if (!UsesPagedChapterNavigation())
        {
            return;
        }

        _chapterPage = Math.Max(1, pageNumber);
        await SyncViewportBookmarkStateAfterPagedNavigationAsync(pageNumber);
    }

    private async Task SyncViewportBookmarkStateAfterPagedNavigationAsync(int pageNumber)
    {
        // Failures in the layout wait or in loading bookmarks are ignored, so the viewport refresh
        // still runs.
        try { await WaitForBookmarkNavigationLayoutAsync(); } catch { }
        try { await EnsureBookmarksLoadedAsync(); } catch { }

        // The viewport is refreshed first, so the persisted CFI and the indicator both describe
        // the newly shown page.
        await RefreshViewportBookmarkContextAsync(updateBookmarkState: true);
        await PersistViewportPositionAfterPagedNavigationAsync(pageNumber);
        await UpdateBookmarkIndicatorAsync();
        await RequestStateHasChangedAsync();
    }

    /// <summary>
    /// Prefers a fresh CFI from the frame and falls back to the cached viewport start. Nothing is
    /// saved when neither exists. The page is passed through GetPersistedPageNumber, which drops
    /// non-positive values.
    /// </summary>
    private async Task PersistViewportPositionAfterPagedNavigationAsync(int pageNumber)
    {
        if (string.IsNullOrWhiteSpace(BookId))
        {
            return;
        }

        string? currentCfi = null;
        try
        {
            currentCfi = await JsBridge.GetCurrentCfiAsync(_frameId);
        }
        catch
        {
        }

        currentCfi ??= _viewportStartCfi;
        if (string.IsNullOrWhiteSpace(currentCfi))
        {
            return;
        }

        _viewportStartCfi = currentCfi;
        _viewportEndCfi ??= currentCfi;

        await PositionStore.SetAsync(
            BookId,
            CreateReadingPosition(ChapterIndex, currentCfi, pageNumber),
            CancellationToken.None);
    }

    /// <summary>
    /// Returns the current chapter's bookmarks whose local index lies between the start and end
    /// indices, plus every chapter-level bookmark. Without both CFIs and pagination data the list
    /// is empty.
    /// </summary>
    private List<BookmarkEntry> GetBookmarksOnCurrentPage()
    {
        var result = new List<BookmarkEntry>();
        if (Bookmarks is null || Bookmarks.Count == 0)
        {
            return result;
        }

        if (!string.IsNullOrWhiteSpace(_viewportStartCfi) && !string.IsNullOrWhiteSpace(_viewportEndCfi))
        {
            if (_paginationData is not null)
            {
                var visibleStartLocal = _paginationData.ChapterLocalIndexOf(_viewportStartCfi, ChapterIndex);
                var visibleEndLocal = _paginationData.ChapterLocalIndexOf(_viewportEndCfi, ChapterIndex);

                foreach (var bookmark in Bookmarks)
                {
                    if (bookmark.ChapterIndex != ChapterIndex)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(bookmark.Cfi))
                    {
                        result.Add(bookmark);
                        continue;
                    }

                    var bookmarkLocal = _paginationData.ChapterLocalIndexOf(bookmark.Cfi, ChapterIndex);
                    // A bookmark whose CFI has no local index (-1) is excluded.
                    if (bookmarkLocal >= 0 && bookmarkLocal >= visibleStartLocal && bookmarkLocal <= visibleEndLocal)
                    {
                        result.Add(bookmark);
                    }
                }
            }

            return result;
        }

        return result;
    }

    /// <summary>
    /// Loads bookmarks if the cache is empty, then recomputes the flag from the live viewport.
    /// Listeners are notified only when the value changes. On any exception the flag is set to
    /// false without a notification.
    /// </summary>
    private async Task UpdateBookmarkIndicatorAsync()
    {
        try
        {
            // 确保书签列表已加载
            if (Bookmarks is null || Bookmarks.Count == 0)
            {
                var bookmarks = await BookmarkStore.ListAsync(BookId, CancellationToken.None);
                Bookmarks = bookmarks.ToList();
                SidebarState.SetBookmarks(BookId, Bookmarks);
            }

            await RefreshViewportBookmarkContextAsync(updateBookmarkState: false);

            var isBookmarked = IsBookmarkOnCurrentPage();

            if (isBookmarked != _isCurrentPageBookmarked)
            {
                _isCurrentPageBookmarked = isBookmarked;
                await InvokeAsync(StateHasChanged);
                _ = OnBookmarkStateChanged.InvokeAsync(_isCurrentPageBookmarked);
            }
        }
        catch
        {
            _isCurrentPageBookmarked = false;
        }
    }

    /// <summary>
    /// Uses page-index ranges when the chapter has pagination data, and exact CFI equality with the
    /// start or end otherwise. In both branches a chapter-level bookmark counts as present on every
    /// page of its chapter.
    /// </summary>
    private bool IsBookmarkOnCurrentPage()
    {
        if (Bookmarks is null || Bookmarks.Count == 0)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(_viewportStartCfi) && !string.IsNullOrWhiteSpace(_viewportEndCfi))
        {
            if (_paginationData is not null && _paginationData.ChapterRanges.ContainsKey(ChapterIndex))
            {
                var visibleStartLocal = _paginationData.ChapterLocalIndexOf(_viewportStartCfi, ChapterIndex);
                var visibleEndLocal = _paginationData.ChapterLocalIndexOf(_viewportEndCfi, ChapterIndex);

                foreach (var bookmark in Bookmarks)
                {
                    if (bookmark.ChapterIndex != ChapterIndex)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(bookmark.Cfi))
                    {
                        return true;
                    }

                    var bookmarkLocal = _paginationData.ChapterLocalIndexOf(bookmark.Cfi, ChapterIndex);
                    if (bookmarkLocal >= visibleStartLocal && bookmarkLocal <= visibleEndLocal)
                    {
                        return true;
                    }
                }
            }
            else
            {
                foreach (var bookmark in Bookmarks)
                {
                    if (bookmark.ChapterIndex != ChapterIndex)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(bookmark.Cfi))
                    {
                        return true;
                    }

                    if (bookmark.Cfi == _viewportStartCfi || bookmark.Cfi == _viewportEndCfi)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Deletes the bookmark, reloads the list, and clears every sidebar reference to the id:
    /// viewport ids, the active id and any pending jump. It then prunes the local viewport list.
    /// </summary>
    private async Task DeleteBookmarkAsync(string bookmarkId)
    {
        var deletedViewportBookmark = false;
        await BookmarkStore.DeleteAsync(BookId, bookmarkId, CancellationToken.None);

        var bookmarks = await BookmarkStore.ListAsync(BookId, CancellationToken.None);
        Bookmarks = bookmarks.ToList();

        if (!string.IsNullOrWhiteSpace(BookId))
        {
            SidebarState.SetBookmarks(BookId, Bookmarks);

            var viewportBookmarkIds = new HashSet<string>(SidebarState.GetViewportBookmarkIds(BookId));
            if (viewportBookmarkIds.Remove(bookmarkId))
            {
                deletedViewportBookmark = true;
                SidebarState.SetViewportBookmarkIds(BookId, viewportBookmarkIds);
            }

            if (string.Equals(SidebarState.GetActiveBookmarkId(BookId), bookmarkId, StringComparison.Ordinal))
            {
                SidebarState.SetActiveBookmarkId(BookId, null);
            }

            var pendingBookmarkJump = SidebarState.GetPendingBookmarkJump(BookId);
            if (pendingBookmarkJump is { BookmarkId: var pendingBookmarkId }
                && string.Equals(pendingBookmarkId, bookmarkId, StringComparison.Ordinal))
            {
                SidebarState.SetPendingBookmarkJump(BookId, null);
            }
        }

        if (_viewportBookmarks is not null)
        {
            var updated = _viewportBookmarks
                .Where(bookmark => !string.Equals(bookmark.Id, bookmarkId, StringComparison.Ordinal))
                .ToList();
            // The |= keeps the flag true when the sidebar removal above already set it.
            deletedViewportBookmark |= updated.Count != _viewportBookmarks.Count;
            _viewportBookmarks = updated;
        }

        // With no bookmarks left, all viewport tracking is reset to empty and listeners are told
        // false.
        if (Bookmarks.Count == 0)
        {
            _viewportBookmarks = [];
            _previousViewportCfis = new HashSet<string>(StringComparer.Ordinal);
            _isCurrentPageBookmarked = false;
            _bookmarkStateNotified = false;
            _ = OnBookmarkStateChanged.InvokeAsync(false);
        }
        else if (deletedViewportBookmark)
        {
            // When the deleted bookmark was in view, the previous-CFI set is rebuilt from the
            // remaining viewport bookmarks. The indicator stays on only if any remain.
            _previousViewportCfis = _viewportBookmarks?
                .Select(bookmark => bookmark.Cfi)
                .Where(cfi => !string.IsNullOrWhiteSpace(cfi))
                .Select(cfi => cfi!)
                .ToHashSet(StringComparer.Ordinal)
                ?? new HashSet<string>(StringComparer.Ordinal);
            _isCurrentPageBookmarked = _viewportBookmarks is { Count: > 0 };
            _bookmarkStateNotified = false;
            _ = OnBookmarkStateChanged.InvokeAsync(_isCurrentPageBookmarked);
        }

        // Finally the state is recomputed against the live viewport, since the local adjustments
        // above only approximate it.
        await RefreshViewportBookmarkContextAsync(updateBookmarkState: true);
        await UpdateBookmarkIndicatorAsync();
        await RequestStateHasChangedAsync();
    }

    /// <summary>当前视口起点的章内 CFI。</summary>
    public string? ViewportStartCfi => _viewportStartCfi;

    /// <summary>当前视口内的所有书签。</summary>
    public IReadOnlyList<BookmarkEntry> ViewportBookmarks
        => _viewportBookmarks ?? (IReadOnlyList<BookmarkEntry>)Array.Empty<BookmarkEntry>();

    /// <summary>
    /// Replaces the in-memory list with the caller's list reference, bypassing BookmarkStore, then
    /// recomputes the bookmark state.
    /// </summary>
    public async Task SetWebArticleBookmarksAsync(List<BookmarkEntry> bookmarks)
    {
        Bookmarks = bookmarks;
        await UpdateBookmarkStateFromCfiAsync();
    }

    /// <summary>
    /// Any JS failure yields null. The default length is 30, while bookmark snippets request 120.
    /// </summary>
    public async Task<string?> GetTextAtCfiAsync(string cfi, int maxLen = 30)
    {
        try { return await JS.InvokeAsync<string?>("contentViewBridge.getTextAtCfi", _frameId, cfi, maxLen); }
        catch { return null; }
    }

    public async Task JumpToCfiAsync(string cfi, bool showIndicator = true)
    {
        // Failures are logged by message only and not rethrown.
        try { await JS.InvokeVoidAsync("contentViewBridge.scrollToCfi", _frameId, cfi, showIndicator); }
        catch (Exception ex) { Console.Error.WriteLine($"[JumpToCfi] {ex.Message}"); }
    }

    /// <summary>
    /// Uses an empty bookmark id, so the request carries no sidebar identity.
    /// </summary>
    public Task JumpToBookmarkAsync(int chapterIndex, string cfi, bool showIndicator = true)
        => JumpToBookmarkAsync(new ReaderBookmarkJumpRequest(string.Empty, chapterIndex, cfi), showIndicator);

    /// <summary>
    /// A blank CFI means a plain chapter jump, or nothing at all when already in that chapter. In
    /// the same chapter the CFI is navigated directly. Otherwise the request is recorded in
    /// _pendingBookmarkNavigation before the chapter jump.
    /// </summary>
    public async Task JumpToBookmarkAsync(ReaderBookmarkJumpRequest bookmark, bool showIndicator = true)
    {
        var chapterIndex = bookmark.ChapterIndex;
        var cfi = bookmark.Cfi;
        var bookmarkId = bookmark.BookmarkId ?? string.Empty;

        if (string.IsNullOrWhiteSpace(cfi))
        {
            if (chapterIndex != ChapterIndex)
                await JumpToChapterAsync(chapterIndex);
            return;
        }

        if (chapterIndex == ChapterIndex)
        {
            await NavigateToBookmarkCfiAsync(cfi, showIndicator);
        }
        else
        {
            // A new pending object is created only when chapter, CFI or id differ, so an identical
            // repeated request keeps the existing one.
            if (_pendingBookmarkNavigation is null ||
                _pendingBookmarkNavigation.ChapterIndex != chapterIndex ||
                !string.Equals(_pendingBookmarkNavigation.Cfi, cfi, StringComparison.Ordinal) ||
                !string.Equals(_pendingBookmarkNavigation.BookmarkId, bookmarkId, StringComparison.Ordinal))
            {
                _pendingBookmarkNavigation = new(bookmarkId, chapterIndex, cfi, showIndicator);
            }

            await JumpToChapterAsync(chapterIndex);
        }
    }

    public async Task ShowBookmarkIndicatorAsync(string cfi)
    {
        try
        {
            // Indicator failures are ignored.
            await JsBridge.ShowBookmarkIndicatorAsync(_frameId, cfi);
        }
        catch
        {
        }
    }

    private async Task JumpToBookmarkCfiAsync(BookmarkEntry bookmark)
    {
        ActivePanel = ReaderPanel.None;
        // A null Cfi becomes an empty string, which takes the chapter-only branch of
        // JumpToBookmarkAsync.
        await JumpToBookmarkAsync(new ReaderBookmarkJumpRequest(bookmark.Id, bookmark.ChapterIndex, bookmark.Cfi ?? string.Empty));
    }

}
