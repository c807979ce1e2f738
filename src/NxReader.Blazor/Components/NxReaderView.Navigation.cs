/*
 * Drives where the reader goes once a chapter is laid out: queued page jumps and bookmark jumps
 * are held until the JS bridge has built the chapter's pagination map, then replayed in paged or
 * scroll form. Pagination maps are rebuilt per chapter, merged into `_paginationData` and can be
 * thrown away and rebuilt when a bookmark still isn't on screen. Bookmark visibility is checked in
 * layers: the viewport bookmark list first, then a JS query, then a CFI range test. The rest
 * parses JSON payloads from the frame, maps requested URLs to local files or entries inside an
 * EPUB zip, and tears everything down in `Dispose`.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Blazor;
using NxReader.Blazor.Services;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Services;
using NxReader.Core.Models;

namespace NxReader.Blazor.Components;

public partial class NxReaderView : ComponentBase, IDisposable
{
    /// <summary>
    /// Replays a queued jump by chapter fraction once that chapter's pagination is ready; otherwise
    /// it leaves the request queued for a later call, such as the one at the end of the pagination
    /// rebuild.
    /// </summary>
    private async Task TryConsumePendingPagedNavigationAsync()
    {
        var pending = _pendingPagedNavigation;
        if (pending is null)
            return;

        if (!IsChapterPaginationReady(pending.ChapterIndex))
            return;

        // Cleared before any await so that a call arriving during the jump can't replay the same
        // request.
        _pendingPagedNavigation = null;
        await RefreshNavigationNoticeAsync();

        if (pending.ChapterIndex != ChapterIndex)
        {
            // A jump to another chapter can't place the fraction yet, so it is stashed for the
            // chapter load to apply.
            _pendingChapterFraction = pending.ChapterFraction;
            await JumpToChapterAsync(pending.ChapterIndex);
        }
        else if (IsVerticalScrollMode)
        {
            await JsBridge.GotoChapterScrollFractionAsync(_frameId, pending.ChapterFraction);
        }
        else
        {
            int pageCount = GetKnownChapterPageCount(ChapterIndex);
            if (pageCount <= 0)
                return;

            // Pages are 1-based: fraction 0.5 with 10 pages gives (int)5 + 1 = 6, and fraction 1.0
            // gives 11, which is clamped to 10.
            int targetPage = Math.Clamp((int)(pending.ChapterFraction * pageCount) + 1, 1, pageCount);
            await NavigateToChapterPageAsync(targetPage);
        }
    }

    /// <summary>
    /// Binary search for the last page whose start CFI sorts at or before the given CFI, so
    /// `pageStarts` must be ascending in `CfiFragment.CompareStrings` order. Example: starts [A, C,
    /// E] and CFI D: middle 1 (C ≤ D) sets answer 1, middle 2 (E &gt; D) stops, giving index 1. A
    /// CFI before every start, an empty list or a blank CFI all give 0.
    /// </summary>
    private static int FindContainingPageIndex(IReadOnlyList<string> pageStarts, string cfi)
    {
        if (pageStarts.Count == 0 || string.IsNullOrWhiteSpace(cfi))
            return 0;

        int left = 0;
        int right = pageStarts.Count - 1;
        int answer = 0;
        while (left <= right)
        {
            int middle = (left + right) / 2;
            int comparison = CfiFragment.CompareStrings(pageStarts[middle], cfi);
            if (comparison <= 0)
            {
                answer = middle;
                left = middle + 1;
            }
            else
            {
                right = middle - 1;
            }
        }

        return answer;
    }

    /// <summary>
    /// Reading mode 3 is the mode in which bookmarks are tracked without needing a page map (see
    /// the paged-mode checks below).
    /// </summary>
    private bool IsParallelBookmarkTrackingEnabled()
        => ReaderModeState.GetReadingMode(PendingEasyReadMode) == 3;

    private string GetPendingAnnotationModeLabel()
    {
        int mode = ReaderModeState.GetReadingMode(PendingEasyReadMode);
        bool assisted = ReaderModeState.IsAssistedReadingEnabled(PendingEasyReadMode);
        // Mode 1, and mode 0 without assisted reading, fall to "none".
        return mode switch
        {
            0 when assisted => "word",
            2 when !assisted => "sentence",
            2 when assisted => "sentence-word",
            3 when !assisted => "parallel",
            3 when assisted => "parallel-word",
            _ => "none"
        };
    }

    /// <summary>
    /// Returns null when the answer is unknown (no CFIs to ask about, or the JS call failed), which
    /// is different from an empty set meaning none are visible.
    /// </summary>
    private async Task<HashSet<string>?> TryGetVisibleBookmarkCfisAsync(string[] cfis)
    {
        if (cfis.Length == 0)
            return null;

        try
        {
            var visible = await JsBridge.GetVisibleBookmarkCfisAsync(_frameId, cfis);
            return visible.ToHashSet(StringComparer.Ordinal);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A bookmark not reported by JS, or a failed query, still counts as visible if its CFI falls
    /// inside the current viewport range.
    /// </summary>
    private async Task<bool> IsBookmarkDefinitelyVisibleAsync(string cfi)
    {
        var visible = await TryGetVisibleBookmarkCfisAsync([cfi]);
        if (visible is not null && visible.Contains(cfi))
            return true;

        return IsCfiWithinViewportRange(cfi);
    }

    /// <summary>
    /// For a bookmark of the current chapter only the viewport bookmark list is trusted; bookmarks
    /// elsewhere use the JS query and the range fallback.
    /// </summary>
    private async Task<bool> IsBookmarkVisibleAfterRefreshAsync(string cfi)
    {
        bool bookmarkInCurrentChapter = Bookmarks?.Any(b =>
            b.ChapterIndex == ChapterIndex &&
            string.Equals(b.Cfi, cfi, StringComparison.Ordinal)) == true;

        if (bookmarkInCurrentChapter)
        {
            return _viewportBookmarks?.Any(b => string.Equals(b.Cfi, cfi, StringComparison.Ordinal)) == true;
        }

        return await IsBookmarkDefinitelyVisibleAsync(cfi);
    }

    /// <summary>
    /// The flash and the indicator are tried separately, so a failed flash still shows the
    /// indicator.
    /// </summary>
    private async Task CueBookmarkAsync(string cfi)
    {
        if (string.IsNullOrWhiteSpace(cfi))
            return;

        try
        {
            await JsBridge.FlashBookmarkTextAsync(_frameId, cfi);
        }
        catch
        {
            // Ignore highlight failures: the indicator still marks the bookmark.
        }

        try
        {
            await JsBridge.ShowBookmarkIndicatorAsync(_frameId, cfi);
        }
        catch
        {
            // Ignore failures in the indicator feedback path.
        }
    }

    private async Task CueBookmarkAfterNavigationAsync(string cfi)
    {
        await WaitForBookmarkNavigationLayoutAsync();
        await CueBookmarkAsync(cfi);
    }

    private async Task WaitForBookmarkNavigationLayoutAsync()
    {
        try
        {
            await WaitForContentLayoutStableAsync();
        }
        catch
        {
            // Ignore failures and continue with the current frame geometry.
        }
    }

    /// <summary>
    /// Waits until the frame reports a stable layout, then two animation frames more, before
    /// callers read geometry; it can't be cancelled.
    /// </summary>
    private async Task WaitForContentLayoutStableAsync()
    {
        await JsBridge.WaitForLayoutStableAsync(_frameId);
        await JsBridge.WaitForAnimationFrameAsync(CancellationToken.None);
        await JsBridge.WaitForAnimationFrameAsync(CancellationToken.None);
    }

    /// <summary>
    /// Each refresh step has its own catch, so a failed CFI update still lets the indicator
    /// refresh.
    /// </summary>
    private async Task RefreshBookmarkStateAfterNavigationAsync()
    {
        await WaitForBookmarkNavigationLayoutAsync();

        try
        {
            await UpdateBookmarkStateFromCfiAsync();
        }
        catch
        {
            // Ignore refresh failures and keep the previous state.
        }

        try
        {
            await UpdateBookmarkIndicatorAsync();
        }
        catch
        {
            // Ignore refresh failures and keep the previous state.
        }
    }

    /// <summary>
    /// Starts the queued bookmark jump for the current chapter in the background;
    /// `_pendingBookmarkNavigationInFlight` keeps repeated calls from starting a second jump while
    /// one runs.
    /// </summary>
    private async Task TryConsumePendingBookmarkAsync()
    {
        var pendingBookmark = GetCurrentChapterPendingBookmarkNavigation();
        if (pendingBookmark is null)
            return;
        if (_pendingBookmarkNavigationInFlight)
            return;

        // Paged modes need a page map to find the bookmark's page, except in parallel tracking
        // mode.
        bool requiresPaginationForPagedMode = !IsParallelBookmarkTrackingEnabled() &&
            EffectiveScrollMode is "h-paged" or "v-paged";
        if (requiresPaginationForPagedMode && !IsChapterPaginationReady(ChapterIndex))
        {
            await NotifyPaginationPendingAsync(ChapterIndex);
            return;
        }

        _pendingBookmarkNavigationInFlight = true;
        // Fire-and-forget on the renderer's context, so the caller (such as the pagination
        // rebuild) isn't held up by the layout wait; the flag is reset in `finally` whether
        // navigation finishes or throws.
        _ = InvokeAsync(async () =>
        {
            try
            {
                await WaitForBookmarkNavigationLayoutAsync();
                await NavigateToBookmarkCfiAsync(pendingBookmark.Cfi, pendingBookmark.ShowIndicator);
            }
            catch (Microsoft.JSInterop.JSException)
            {
                // Chapter was switched/destroyed while we were awaiting layout.
            }
            finally
            {
                _pendingBookmarkNavigationInFlight = false;
            }
        });
    }

    /// <summary>
    /// Builds the page map of the current chapter through the JS bridge and folds it into
    /// `_paginationData`. It returns false, leaving existing data untouched, when the bridge gives
    /// blank JSON or a map with no pages.
    /// </summary>
    private async Task<bool> RebuildCurrentChapterPaginationAsync(bool restartBackgroundIfNeeded)
    {
        await WaitForContentLayoutStableAsync();

        var paginationJson = await JsBridge.GenerateContentViewPaginationMapAsync(_frameId, ChapterIndex);
        if (string.IsNullOrWhiteSpace(paginationJson))
            return false;

        var chapterPagination = PaginationData.FromJson(paginationJson);
        if (chapterPagination is null || chapterPagination.TotalPages <= 0)
            return false;

        if (_paginationData is not null)
            _paginationData = PaginationData.MergeChapter(_paginationData, ChapterIndex, chapterPagination);
        else
            _paginationData = chapterPagination;

        // Stamps the map with the current load generation.
        _currentChapterPaginationGeneration = _loadGeneration;
        if (_viewportWidthPct <= 0)
            _viewportWidthPct = 1.0 / _paginationData.TotalPages * 100.0;

        UpdateCompletionPct();
        _scrubberValue = CalculateCurrentPercentage();

        // A position saved before pagination is restored once, now that pages exist.
        if (_pendingRestorePageAfterPagination is not null ||
            !string.IsNullOrWhiteSpace(_pendingRestoreCfiAfterPagination))
        {
            try
            {
                bool restoredByPage = false;
                // In paged navigation an explicit page wins; otherwise the saved CFI is turned
                // into a page through the map.
                if (UsesPagedChapterNavigation())
                {
                    int targetPage = _pendingRestorePageAfterPagination ?? 0;
                    if (targetPage <= 0 &&
                        !string.IsNullOrWhiteSpace(_pendingRestoreCfiAfterPagination) &&
                        TryGetBookmarkTargetPage(_pendingRestoreCfiAfterPagination, out int resolvedPage) &&
                        resolvedPage > 0)
                    {
                        targetPage = resolvedPage;
                    }

                    if (targetPage > 0)
                    {
                        await NavigateToChapterPageAsync(targetPage);
                        restoredByPage = true;
                    }
                }

                // Falls back to restoring the CFI directly when no page could be used, then
                // refreshes the viewport bookmarks for the new position.
                if (!restoredByPage && !string.IsNullOrWhiteSpace(_pendingRestoreCfiAfterPagination))
                {
                    await JsBridge.RestoreCfiAsync(_frameId, _pendingRestoreCfiAfterPagination);
                    await WaitForContentLayoutStableAsync();
                    await RefreshViewportBookmarkContextAsync(updateBookmarkState: true);
                }
            }
            catch
            {
                // Ignore restore failures.
            }
            finally
            {
                // Cleared even on failure, so a bad restore isn't retried on every rebuild.
                _pendingRestoreCfiAfterPagination = null;
                _pendingRestorePageAfterPagination = null;
            }
        }

        // Queued jumps need the map just built, so they run only after it is merged.
        await TryConsumePendingPagedNavigationAsync();
        await TryConsumePendingBookmarkAsync();

        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch (InvalidOperationException)
        {
            // Initial JS callback can arrive before the circuit is fully wired.
        }

        // Background pagination of the rest of the book starts at most once, until
        // `_backgroundPaginationStarted` is reset by cache invalidation or disposal.
        if (restartBackgroundIfNeeded && _paginationData is not null && Book is not null && !_backgroundPaginationStarted)
        {
            _backgroundPaginationStarted = true;
            StartBackgroundPaginationAsync(paginationJson, chapterPagination);
        }

        return true;
    }

    /// <summary>
    /// Deletes the stored pagination cache for the current signature, drops maps of every chapter
    /// but the current one and rebuilds that chapter with background pagination allowed to start
    /// again.
    /// </summary>
    private async Task InvalidateCurrentPaginationCacheAsync()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(BookId) && !string.IsNullOrWhiteSpace(_paginationSignatureHash))
            {
                // Cache removal is skipped when there is no book id or signature; failures here
                // don't stop the in-memory reset below.
                await ReadProgress.DeletePaginationJsonBySignatureAsync(BookId, _paginationSignatureHash);
            }
        }
        catch
        {
            // Ignore cache invalidation failures and continue with rebuild.
        }

        _paginationSignatureHash = null;
        _paginationSignatureJson = null;
        _backgroundPaginationStarted = false;
        _currentChapterPaginationGeneration = 0;
        // The current chapter's map is kept so that navigation in it still works until the rebuild
        // replaces it.
        _paginationData = _paginationData is not null ? PaginationData.KeepOnlyChapter(_paginationData, ChapterIndex) : null;

        try
        {
            await RebuildCurrentChapterPaginationAsync(restartBackgroundIfNeeded: true);
        }
        catch
        {
            // Ignore rebuild failures.
        }
    }

    /// <summary>
    /// Goes to a bookmark CFI in the current chapter, trying cheap visibility checks before any
    /// page movement. The sidebar's active bookmark is set and the queued entry is cleared only
    /// when the CFI matches the queued bookmark for this chapter.
    /// </summary>
    private async Task NavigateToBookmarkCfiAsync(string cfi, bool showIndicator)
    {
        if (string.IsNullOrWhiteSpace(cfi))
            return;

        var pendingBookmarkNavigation = GetCurrentChapterPendingBookmarkNavigation();
        bool matchesPendingBookmark = pendingBookmarkNavigation is not null &&
            string.Equals(pendingBookmarkNavigation.Cfi, cfi, StringComparison.Ordinal);

        bool currentChapterBookmarkIsVisible = _viewportBookmarks?.Any(b =>
            string.Equals(b.Cfi, cfi, StringComparison.Ordinal)) == true;
        // Already on screen according to the viewport bookmark list: no movement, just the cue.
        if (currentChapterBookmarkIsVisible)
        {
            if (showIndicator)
                await CueBookmarkAsync(cfi);

            if (matchesPendingBookmark)
            {
                SidebarState.SetActiveBookmarkId(BookId, pendingBookmarkNavigation!.BookmarkId);
                ClearPendingBookmarkNavigation(pendingBookmarkNavigation.BookmarkId);
                await RefreshNavigationNoticeAsync();
            }

            return;
        }

        // The JS query or range test says it's visible, but the viewport list didn't know it, so
        // the bookmark state is refreshed first.
        if (await IsBookmarkDefinitelyVisibleAsync(cfi))
        {
            await UpdateBookmarkStateFromCfiAsync();

            if (showIndicator)
                await CueBookmarkAsync(cfi);

            if (matchesPendingBookmark)
            {
                SidebarState.SetActiveBookmarkId(BookId, pendingBookmarkNavigation!.BookmarkId);
                ClearPendingBookmarkNavigation(pendingBookmarkNavigation.BookmarkId);
                await RefreshNavigationNoticeAsync();
            }

            return;
        }

        bool requiresPaginationForPagedMode = !IsParallelBookmarkTrackingEnabled() &&
            EffectiveScrollMode is "h-paged" or "v-paged";
        if (requiresPaginationForPagedMode && !IsChapterPaginationReady(ChapterIndex))
        {
            // Without a page map the jump is queued (with an empty bookmark id if none was queued)
            // and replayed by `TryConsumePendingBookmarkAsync` after pagination.
            _pendingBookmarkNavigation = pendingBookmarkNavigation is null
                ? new PendingBookmarkNavigation(string.Empty, ChapterIndex, cfi, showIndicator)
                : pendingBookmarkNavigation with { ShowIndicator = showIndicator };
            await NotifyPaginationPendingAsync(ChapterIndex);
            return;
        }

        if (EffectiveScrollMode is "h-paged" or "v-paged")
        {
            bool bookmarkVisibleAfterNavigation = false;
            // Up to two tries: the first uses the current map; if the bookmark still isn't
            // visible, the cache is invalidated and the map rebuilt before the second.
            for (int attempt = 0; attempt < 2 && !bookmarkVisibleAfterNavigation; attempt++)
            {
                // A page found precisely by the frame is preferred, then a lookup in the page map;
                // with neither, the reader jumps by CFI.
                int targetPage = await TryGetPreciseBookmarkTargetPageAsync(cfi);
                if (targetPage <= 0 && !TryGetBookmarkTargetPage(cfi, out targetPage))
                    targetPage = 0;

                if (targetPage <= 0)
                    await JumpToCfiAsync(cfi);
                else if (targetPage != _chapterPage)
                    await NavigateToChapterPageAsync(targetPage);

                await RefreshBookmarkStateAfterNavigationAsync();
                bookmarkVisibleAfterNavigation = await IsBookmarkVisibleAfterRefreshAsync(cfi);
                if (bookmarkVisibleAfterNavigation)
                    break;

                if (attempt == 0)
                {
                    await InvalidateCurrentPaginationCacheAsync();
                    await RebuildCurrentChapterPaginationAsync(restartBackgroundIfNeeded: false);
                }
            }

            // After both tries fail, the queued entry is kept and the user is told pagination is
            // still pending.
            if (!bookmarkVisibleAfterNavigation)
            {
                await NotifyPaginationPendingAsync(ChapterIndex);
                return;
            }

            if (showIndicator)
                await CueBookmarkAsync(cfi);

            if (matchesPendingBookmark)
            {
                SidebarState.SetActiveBookmarkId(BookId, pendingBookmarkNavigation!.BookmarkId);
                ClearPendingBookmarkNavigation(pendingBookmarkNavigation.BookmarkId);
                await RefreshNavigationNoticeAsync();
            }
        }
        else if (IsParallelBookmarkTrackingEnabled())
        {
            await JumpToCfiAsync(cfi);
            await RefreshBookmarkStateAfterNavigationAsync();

            if (showIndicator)
                await CueBookmarkAsync(cfi);

            if (matchesPendingBookmark)
            {
                SidebarState.SetActiveBookmarkId(BookId, pendingBookmarkNavigation!.BookmarkId);
                ClearPendingBookmarkNavigation(pendingBookmarkNavigation.BookmarkId);
                await RefreshNavigationNoticeAsync();
            }
        }
        else
        {
            // Scroll modes jump straight to the CFI; no page map is needed.
            await JumpToCfiAsync(cfi);
            await RefreshBookmarkStateAfterNavigationAsync();

            if (showIndicator)
                await CueBookmarkAsync(cfi);

            if (matchesPendingBookmark)
            {
                SidebarState.SetActiveBookmarkId(BookId, pendingBookmarkNavigation!.BookmarkId);
                ClearPendingBookmarkNavigation(pendingBookmarkNavigation.BookmarkId);
                await RefreshNavigationNoticeAsync();
            }
        }
    }

    /// <summary>
    /// Loads chapter `index` after yielding one animation frame. Cancellation is rethrown from the
    /// wait and swallowed after it, and any other navigation error is written to standard error
    /// rather than thrown.
    /// </summary>
    private async Task LoadChapterContentAsync(int index, CancellationToken ct)
    {
        // Yield to let JSInvokable callbacks to the previous component instance complete,
        // and allow the DOM to settle before we start any JS interop calls.
        try { await JsBridge.WaitForAnimationFrameAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch { /* bridge may already be destroyed */ }

        try
        {
            ct.ThrowIfCancellationRequested();
            // Run through `InvokeAsync` so the chapter jump happens on the renderer's context.
            await InvokeAsync(() => JumpToChapterAsync(index));
        }
        catch (OperationCanceledException)
        {
            // expected
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Chapter navigation error: {ex}");
        }
    }

    /// <summary>
    /// Reloads shared style settings when another source changes them and reapplies them only if
    /// styles were already applied to the frame.
    /// </summary>
    private void HandleStyleSettingsChanged(object? sender)
    {
        if (sender == this) return; // Already applied

        InvokeAsync(async () =>
        {
            _styleSettings = await ReadingStyleService.LoadAsync();
            if (_stylesApplied)
            {
                await SyncReaderThemeOverrideAsync();
                await ApplyAllStylesAsync();
                // The system-theme watch runs only while the theme is "auto".
                if (_styleSettings.Theme == "auto")
                    await StartThemeWatchAsync();
                else
                    await StopThemeWatchAsync();
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Reads `{"bookMark":{"cfi":…,"text":…}}`; a missing `bookMark` gives two nulls, and malformed
    /// JSON throws from `JsonDocument.Parse`.
    /// </summary>
    private static (string? BookmarkCfi, string? BookmarkText) ParseBookmarkPayload(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return (null, null);

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("bookMark", out var bookmarkEl))
            return (null, null);

        var cfi = bookmarkEl.TryGetProperty("cfi", out var cfiEl) ? cfiEl.GetString() : null;
        var text = bookmarkEl.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;
        return (cfi, text);
    }

    /// <summary>
    /// Reads the top-level `cfi` and `endCfi` as the visible range's start and end; either can be
    /// null.
    /// </summary>
    private static (string? StartCfi, string? EndCfi) ParsePositionPayload(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return (null, null);

        using var doc = JsonDocument.Parse(json);
        var start = doc.RootElement.TryGetProperty("cfi", out var startEl) ? startEl.GetString() : null;
        var end = doc.RootElement.TryGetProperty("endCfi", out var endEl) ? endEl.GetString() : null;
        return (start, end);
    }

    /// <summary>
    /// True when a CFI points at the very start of the chapter: block 0, offset 0. Both the JSON
    /// form and the EPUBCFI string form are checked.
    /// </summary>
    private static bool IsDegenerateChapterStartCfi(string? cfi)
    {
        if (string.IsNullOrWhiteSpace(cfi))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(cfi);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("blockIndex", out var blockEl) &&
                root.TryGetProperty("charOffset", out var charEl))
            {
                return blockEl.GetInt32() == 0 && charEl.GetInt32() == 0;
            }
        }
        catch
        {
            // Fall through to string heuristics for EPUBCFI strings.
        }

        // The step is turned into a block index as step / 2 − 1: "!/4/2:0" gives block 0, offset
        // 0, hence true, while "!/4/6:0" gives block 2, hence false. With no match the result is
        // false.
        var match = Regex.Match(cfi, "!/4/(\\d+):(\\d+)");
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var blockStep) || !int.TryParse(match.Groups[2].Value, out var charOffset))
            return false;

        var blockIndex = Math.Max(0, (blockStep / 2) - 1);
        return blockIndex == 0 && charOffset == 0;
    }

    /// <summary>
    /// Debounces fragment saves: each call cancels the pending one, so calls at 0 s and 3 s produce
    /// a single save at 8 s, holding whatever `_cfiFragments` contains then.
    /// </summary>
    private void ScheduleFragmentSave()
    {
        _fragmentSaveCts?.Cancel();
        _fragmentSaveCts = new CancellationTokenSource();
        var ct = _fragmentSaveCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellation during the delay drops this save; save errors are swallowed as
                // well.
                await Task.Delay(5000, ct);
                await ReadProgress.SaveFragmentsAsync(BookId, _cfiFragments);
            }
            catch (OperationCanceledException) { }
            catch { }
        }, ct);
    }

    /// <summary>
    /// Accepts camelCase or PascalCase keys; a missing or blank url, or malformed JSON, gives null.
    /// </summary>
    private static ReadFileRequest? ParseReadFileRequest(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var url = TryGetString(root, "url") ?? TryGetString(root, "Url");
            var responseType = TryGetString(root, "responseType") ?? TryGetString(root, "ResponseType");
            var mimeType = TryGetString(root, "mimeType") ?? TryGetString(root, "MimeType");
            if (string.IsNullOrWhiteSpace(url))
                return null;

            return new ReadFileRequest(url, responseType, mimeType);
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return null;
        // Non-string values come back as their raw JSON text, so a number 5 becomes "5".
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    /// <summary>
    /// Maps a requested URL to a local path in three forms: file URIs, the easyread cache prefix,
    /// or any other text taken as an escaped path. Exceptions are turned into `error` and a false
    /// result.
    /// </summary>
    private bool TryResolveLocalPath(string rawUrl, out string localPath, out string? error)
    {
        localPath = string.Empty;
        error = null;

        try
        {
            if (rawUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                var fileUri = new Uri(rawUrl);
                localPath = Uri.UnescapeDataString(fileUri.LocalPath);
                return !string.IsNullOrWhiteSpace(localPath);
            }

            if (rawUrl.StartsWith("/_easyread-cache/", StringComparison.OrdinalIgnoreCase))
            {
                var relativePath = rawUrl["/_easyread-cache/".Length..];
                var cacheRoot = Path.Combine(Options.DataDirectory, "easyread-cache");
                // Example: "/_easyread-cache/a%20b/c.png" becomes DataDirectory/easyread-cache/a
                // b/c.png with platform separators.
                localPath = Path.Combine(cacheRoot, Uri.UnescapeDataString(relativePath).Replace('/', Path.DirectorySeparatorChar));
                return !string.IsNullOrWhiteSpace(localPath);
            }

            localPath = Uri.UnescapeDataString(rawUrl);
            return !string.IsNullOrWhiteSpace(localPath);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Looks in the same folder, not its subfolders, for the EPUB whose normalized name shares the
    /// longest prefix with the missing one. It returns it only when the score reaches 0.70, and any
    /// I/O error gives null.
    /// </summary>
    private static string? TryResolveNearbyEpub(string missingPath)
    {
        try
        {
            var directory = Path.GetDirectoryName(missingPath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return null;

            if (!string.Equals(Path.GetExtension(missingPath), ".epub", StringComparison.OrdinalIgnoreCase))
                return null;

            var requestName = NormalizeName(Path.GetFileNameWithoutExtension(missingPath));
            if (string.IsNullOrWhiteSpace(requestName))
                return null;

            string? bestPath = null;
            double bestScore = 0;

            foreach (var candidate in Directory.EnumerateFiles(directory, "*.epub", SearchOption.TopDirectoryOnly))
            {
                var candidateName = NormalizeName(Path.GetFileNameWithoutExtension(candidate));
                if (string.IsNullOrWhiteSpace(candidateName))
                    continue;

                var score = SimilarityScore(requestName, candidateName);
                // Strictly greater, so the first of equal-scoring files wins and a score of 0 is
                // never chosen.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestPath = candidate;
                }
            }

            return bestScore >= 0.70 ? bestPath : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only lowercased letters and digits: "My Book (2)" becomes "mybook2".
    /// </summary>
    private static string NormalizeName(string input)
    {
        return new string(input.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Common-prefix length divided by the longer name's length: "mybook" and "mybookv2" share 6
    /// characters, giving min(6/6, 6/8) = 0.75.
    /// </summary>
    private static double SimilarityScore(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0)
            return 0;

        int prefix = 0;
        var min = Math.Min(a.Length, b.Length);
        for (var i = 0; i < min; i++)
        {
            if (a[i] != b[i])
                break;
            prefix++;
        }

        var byLength = (double)prefix / a.Length;
        var byCandidate = (double)prefix / b.Length;
        return Math.Min(byLength, byCandidate);
    }

    /// <summary>
    /// Reads a whole archive entry into memory from a virtual path such as
    /// "…/x.epub/OEBPS/ch1.xhtml". A path with no ".epub/" marker returns false with a null error.
    /// </summary>
    private static bool TryReadFromEpubArchive(string localPath, out byte[]? bytes, out string? error)
    {
        bytes = null;
        error = null;

        if (!TrySplitEpubVirtualPath(localPath, out var epubFilePath, out var entryPath, out error))
            return false;

        try
        {
            if (!File.Exists(epubFilePath))
            {
                error = "EPUB file not found: " + epubFilePath;
                return false;
            }

            using var archive = ZipFile.OpenRead(epubFilePath);
            // An exact name lookup first, then a case-insensitive scan of all entries.
            var entry =
                archive.GetEntry(entryPath) ??
                archive.Entries.FirstOrDefault(x => string.Equals(x.FullName, entryPath, StringComparison.OrdinalIgnoreCase));

            if (entry is null)
            {
                error = "Archive entry not found: " + entryPath;
                return false;
            }

            using var entryStream = entry.Open();
            using var ms = new MemoryStream();
            entryStream.CopyTo(ms);
            bytes = ms.ToArray();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Same lookup as the byte reader, decoded as UTF-8.
    /// </summary>
    private static bool TryReadTextFromEpubArchive(string localPath, out string? text, out string? error)
    {
        text = null;
        error = null;

        if (!TryReadFromEpubArchive(localPath, out var bytes, out error) || bytes is null)
            return false;

        try
        {
            text = Encoding.UTF8.GetString(bytes);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Splits at the first ".epub/": "C:\Books\x.epub/OEBPS\ch1.xhtml" gives the archive
    /// "C:\Books\x.epub" and the entry "OEBPS/ch1.xhtml", with backslashes changed only in the
    /// entry part. No marker gives false and no error, so callers can tell a non-virtual path from
    /// a bad one.
    /// </summary>
    private static bool TrySplitEpubVirtualPath(string localPath, out string epubFilePath, out string entryPath, out string? error)
    {
        epubFilePath = string.Empty;
        entryPath = string.Empty;
        error = null;

        var markerIndex = localPath.IndexOf(".epub/", StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
            return false;

        epubFilePath = localPath[..(markerIndex + ".epub".Length)];
        entryPath = localPath[(markerIndex + ".epub/".Length)..].TrimStart('/').Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(entryPath))
        {
            error = "Missing entry path in virtual epub url.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tears down read-aloud, JS watchers, background pagination, cancellation sources, event
    /// subscriptions and the retained sidebar book. Each bridge call is wrapped on its own so that
    /// one throwing doesn't skip the rest.
    /// </summary>
    public void Dispose()
    {
        // Read-aloud is stopped and unhooked only while it is playing or paused.
        if (ReadAloudPlugin is { IsPlaying: true } or { IsPaused: true })
        {
            _readAloudActive = false;
            ReadAloudPlugin.OnHighlightChanged -= OnReadAloudHighlight;
            ReadAloudPlugin.OnPlaybackEnded -= OnReadAloudEnded;
            ReadAloudPlugin.StopAsync();
            try { JsBridge.ClearTtsHighlightAsync(_frameId); }
            catch { /* bridge may already be destroyed */ }
        }
        try { JsBridge.StopPositionWatchAsync(_frameId); }
        catch { /* bridge may already be destroyed */ }
        try { JsBridge.CancelBackgroundPaginationAsync(); }
        catch { /* bridge may already be destroyed */ }
        _backgroundPaginationStarted = false;
        if (_themeWatchActive)
        {
            try { JsBridge.StopThemeWatchAsync(); }
            catch { /* bridge may already be destroyed */ }
            _themeWatchActive = false;
        }
        ReaderThemeOverride.Remove(BookId);
        _chapterJumpCts?.Cancel();
        _chapterJumpCts?.Dispose();
        _loadBookCts?.Cancel();
        _loadBookCts?.Dispose();
        _scrubberCts?.Cancel();
        _scrubberCts?.Dispose();
        _fragmentSaveCts?.Cancel();
        _fragmentSaveCts?.Dispose();
        // Unsaved fragments are saved directly here, since the debounced save was just cancelled.
        if (_cfiFragments.GetFragments().Count > 0)
            ReadProgress.SaveFragmentsAsync(BookId, _cfiFragments);
        ReadingStyleService.SettingsChanged -= HandleStyleSettingsChanged;
        _jumpToChapterSubscription?.Dispose();
        _jumpToBookmarkSubscription?.Dispose();
        _deleteBookmarkSubscription?.Dispose();
        if (!string.IsNullOrWhiteSpace(_retainedSidebarBookId))
        {
            SidebarState.ReleaseBook(_retainedSidebarBookId);
            _retainedSidebarBookId = null;
        }
        _pageRef?.Dispose();
        ThemeState.Changed -= OnThemeChanged;
    }
}
