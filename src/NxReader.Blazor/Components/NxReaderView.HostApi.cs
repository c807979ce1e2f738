using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Blazor.Services;

namespace NxReader.Blazor.Components;

public partial class NxReaderView : ComponentBase, IDisposable
{
    /// <summary>
    /// Collects the current chapter's bookmarks that fall inside the viewport,
    /// syncs them to the shared sidebar state, shows the entrance indicator for
    /// newly visible bookmarks and notifies listeners when the bookmark state
    /// or the set of visible bookmarks changes.
    /// </summary>
    private async Task UpdateBookmarkStateFromCfiAsync()
    {
        // A missing bookmark list leaves the sidebar ids, the cached visible set and the
        // notification flags exactly as they were.
        if (Bookmarks == null) return;

        var chapterBookmarks = Bookmarks
            .Where(bm => !string.IsNullOrWhiteSpace(bm.Cfi) && bm.ChapterIndex == ChapterIndex)
            .ToList();

        var usesPagedBookmarkTracking = EffectiveScrollMode is "h-paged" or "v-paged";
        var hasViewportCfiRange = !string.IsNullOrWhiteSpace(_viewportStartCfi) && !string.IsNullOrWhiteSpace(_viewportEndCfi);
        // Outside paged modes, visibility can only be judged against a viewport CFI range. With no
        // range yet, return before touching any state so the previous results stay in place.
        if (!usesPagedBookmarkTracking && !hasViewportCfiRange)
        {
            return;
        }

        // The JS-reported set may be null. In that case each bookmark falls through to the range
        // and page checks below.
        var visibleBookmarkCfis = await TryGetVisibleBookmarkCfisAsync(chapterBookmarks.Select(bm => bm.Cfi!).ToArray());

        // Read the local copies of the viewport CFIs after the await above —
        // concurrent FlushCurrentViewportPositionAsync calls can reassign the
        // backing fields during JS roundtrips, so re-capture before using.
        var viewportStartCfi = _viewportStartCfi;
        var viewportEndCfi = _viewportEndCfi;

        // Single pass over chapterBookmarks, preserving chapter order so the
        // sidebar and pointer lists stay in sync with ActiveBookmarkId.
        var inView = new List<BookmarkEntry>();
        foreach (var bm in chapterBookmarks)
        {
            var bookmarkCfi = bm.Cfi!;
            // Checks run from most to least direct: the JS-reported set, then the viewport range
            // helper, then the exact page lookup, then the string range compare or approximate
            // page.
            if (visibleBookmarkCfis is not null && visibleBookmarkCfis.Contains(bookmarkCfi))
            {
                inView.Add(bm);
                continue;
            }

            if (hasViewportCfiRange && IsCfiWithinViewportRange(bookmarkCfi))
            {
                inView.Add(bm);
                continue;
            }

            if (usesPagedBookmarkTracking)
            {
                // A positive page means the exact target page is known. A different page skips
                // every later check for this bookmark, including the string range fallback.
                var preciseBookmarkTargetPage = await TryGetPreciseBookmarkTargetPageAsync(bookmarkCfi);
                if (preciseBookmarkTargetPage > 0)
                {
                    if (preciseBookmarkTargetPage != _chapterPage)
                    {
                        continue;
                    }

                    inView.Add(bm);
                    continue;
                }
            }

            // The fallback compare includes both ends, so a bookmark exactly at the start or end
            // CFI counts as in view. It uses the copies taken after the first await.
            if (hasViewportCfiRange)
            {
                var cmpStart = CfiFragment.CompareStrings(bookmarkCfi, viewportStartCfi!);
                var cmpEnd = CfiFragment.CompareStrings(bookmarkCfi, viewportEndCfi!);
                if (cmpStart >= 0 && cmpEnd <= 0)
                    inView.Add(bm);
            }
            else if (usesPagedBookmarkTracking && TryGetBookmarkTargetPage(bookmarkCfi, out var bookmarkPage) && bookmarkPage == _chapterPage)
                inView.Add(bm);
        }

        // Check for bookmark navigation jump BEFORE updating sidebar state,
        // so that ActiveBookmarkId reflects the clicked bookmark immediately.
        var pendingBookmarkNavigation = GetCurrentChapterPendingBookmarkNavigation();
        var pendingSidebarBookmarkId = pendingBookmarkNavigation?.BookmarkId;
        var pendingTargetCfi = pendingBookmarkNavigation?.Cfi;
        if (!string.IsNullOrWhiteSpace(BookId))
        {
            var currentActiveBookmarkId = SidebarState.GetActiveBookmarkId(BookId);

            // Always sync the actual bookmarks visible in viewport to the shared
            // sidebar state.  The active-highlight logic below may narrow the
            // set to just one, but the sidebar should always see the full list.
            var viewportBookmarkIds = new HashSet<string>(inView.Select(b => b.Id));
            SidebarState.SetViewportBookmarkIds(BookId, viewportBookmarkIds);

            // Active bookmark: if we just navigated via sidebar click, target it;
            // otherwise keep the current active bookmark, falling back to first in view
            string? newActiveBookmarkId = null;
            // A sidebar-pending jump overrides the current highlight, so the clicked bookmark is
            // marked before the page settles on it.
            if (!string.IsNullOrWhiteSpace(pendingSidebarBookmarkId))
            {
                // The sidebar-pending id stays active even while it is not yet in view.
                newActiveBookmarkId =
                    inView.FirstOrDefault(b => b.Id == pendingSidebarBookmarkId)?.Id
                    ?? pendingSidebarBookmarkId;
            }
            else if (inView.Count > 0)
            {
                // Keep the current highlight while it is still visible so it doesn't hop.
                // Otherwise take the first bookmark in chapter order.
                newActiveBookmarkId =
                    inView.FirstOrDefault(b => b.Id == currentActiveBookmarkId)?.Id
                    ?? inView[0].Id;
            }
            // With nothing in view and no pending jump, this sets null, which clears the active
            // highlight.
            SidebarState.SetActiveBookmarkId(BookId, newActiveBookmarkId);
        }

        // Detect individual bookmark enter: only show indicator by the sidebar-targeted bookmark.
        // If no sidebar-targeted bookmark is in view, skip indicator entirely.
        var currentCfiSet = new HashSet<string>(inView.Where(b => b.Cfi != null).Select(b => b.Cfi!));
        // Compare before _previousViewportCfis is overwritten below. This flag also drives the
        // final listener call when the bookmarked state itself is unchanged.
        var viewportBookmarksChanged = !_previousViewportCfis.SetEquals(currentCfiSet);
        // The first non-empty visible set only marks the view as initialized and shows no
        // indicators. Bookmarks already on screen at open therefore don't animate. Empty sets
        // leave it uninitialized.
        if (_viewportCfiInitialized)
        {
            // Only show indicator for the bookmark referenced by the pending navigation, if any.
            IReadOnlyCollection<string> indicatorCfis = currentCfiSet;
            // During a pending jump, only its target may show the indicator. If the target is not
            // yet in view, no indicator is shown at all.
            if (!string.IsNullOrWhiteSpace(pendingTargetCfi))
                indicatorCfis = currentCfiSet.Contains(pendingTargetCfi)
                    ? new[] { pendingTargetCfi }
                    : Array.Empty<string>();
            foreach (var cfi in indicatorCfis)
            {
                // Only CFIs that were not visible on the previous pass count as entering.
                if (!_previousViewportCfis.Contains(cfi))
                {
                    // Fire-and-forget, so the indicator animation does not hold up the bookmark
                    // state update.
                    _ = ShowBookmarkIndicatorAsync(cfi);
                }
            }
        }
        else if (currentCfiSet.Count > 0)
        {
            _viewportCfiInitialized = true;
        }
        _previousViewportCfis = currentCfiSet;
        _viewportBookmarks = inView;

        // Update current page bookmark state based on viewport
        var wasBookmarked = _isCurrentPageBookmarked;
        _isCurrentPageBookmarked = _viewportBookmarks.Count > 0;

        // Notify MainLayout when bookmark state changes OR when the set of
        // viewport bookmarks changes (so the precipitation layer can refresh
        // even if the count stays non-empty).
        var bookmarkStateChanged = wasBookmarked != _isCurrentPageBookmarked
                                   || !_bookmarkStateNotified;
        // _bookmarkStateNotified starts false, which forces one notification on the first pass
        // even if the state is unchanged. Both branches then set it true.
        if (bookmarkStateChanged)
        {
            _bookmarkStateNotified = true;
            try { await InvokeAsync(StateHasChanged); } catch (InvalidOperationException) { }
        }
        else
        {
            _bookmarkStateNotified = true;
        }

        // Listeners also hear set changes when the page stays bookmarked, for example when moving
        // from one bookmarked page to another.
        if (bookmarkStateChanged || viewportBookmarksChanged)
            await OnBookmarkStateChanged.InvokeAsync(_isCurrentPageBookmarked);
    }

    public void ToggleChaptersPanel() => ActivePanel = ActivePanel == ReaderPanel.Chapters ? ReaderPanel.None : ReaderPanel.Chapters;

    public void ToggleBookmarksPanel() => ActivePanel = ActivePanel == ReaderPanel.Bookmarks ? ReaderPanel.None : ReaderPanel.Bookmarks;

    public void ToggleStylePanel() => ActivePanel = ActivePanel == ReaderPanel.Style ? ReaderPanel.None : ReaderPanel.Style;

    private void ClosePanel() => ActivePanel = ReaderPanel.None;

    public async Task RequestClose()
    {
        await FlushCurrentViewportPositionAsync();

        if (OnRequestClose.HasDelegate)
            await OnRequestClose.InvokeAsync();
    }

    public Task PersistCurrentPositionAsync()
    {
        return FlushCurrentViewportPositionAsync();
    }

    private async Task FlushCurrentViewportPositionAsync()
    {
        // Positions are not flushed while a load is pending or running, or without a book id. That
        // keeps a half-loaded chapter from overwriting the saved position.
        if (_pendingLoad || _isLoading || string.IsNullOrWhiteSpace(BookId))
            return;

        string? startCfi = null, endCfi = null;

        // In paginated mode, always use the actual paged viewport's current
        // page-start CFI as the authoritative cursor.
        string? pagedPageStartCfi = null;
        // Read the paged start CFI before awaiting JS, from the current _chapterPage and
        // pagination data.
        if (UsesPagedChapterNavigation())
        {
            TryGetCurrentPageStartCfi(out pagedPageStartCfi);
        }

        // On failure, startCfi and endCfi stay null and the fallbacks below apply.
        try
        {
            (startCfi, endCfi) = await JsBridge.GetViewportCfiRangeAsync(_frameId);
        }
        catch
        {
            // Best-effort; can happen while the circuit/page is gone.
        }

        // If the JS viewport CFI is empty, fall back to the last known
        // viewport CFIs.
        if (string.IsNullOrWhiteSpace(startCfi))
            startCfi = _viewportStartCfi;
        if (string.IsNullOrWhiteSpace(endCfi))
            endCfi = _viewportEndCfi;

        // In paged mode the page-start CFI replaces the JS start even when JS returned one. The
        // end CFI still comes from JS or the cached value.
        if (!string.IsNullOrWhiteSpace(pagedPageStartCfi))
            startCfi = pagedPageStartCfi;

        // Last resort, used only when JS, the cached fields and the paged data all gave nothing.
        if (string.IsNullOrWhiteSpace(startCfi))
        {
            // Try page-start CFI as fallback (works in paginated mode)
            try { startCfi = await JsBridge.GetCurrentCfiAsync(_frameId); }
            catch { }
        }

        // Without any CFI, only the chapter index is saved. The viewport fields, fragments and
        // bookmark state are left untouched.
        if (string.IsNullOrWhiteSpace(startCfi))
        {
            await PositionStore.SetAsync(BookId, CreateReadingPosition(ChapterIndex), default);
            return;
        }

        await PositionStore.SetAsync(BookId, CreateReadingPosition(ChapterIndex, startCfi), default);
        // Update module-level viewport CFIs to JS values (may be more current)
        _viewportStartCfi = startCfi;
        // A fragment is recorded only when both ends are known. endCfi may be the cached value
        // rather than a fresh JS one.
        if (!string.IsNullOrWhiteSpace(endCfi))
        {
            _viewportEndCfi = endCfi;
            _cfiFragments.AddFragment(startCfi, endCfi, ChapterIndex);
            ScheduleFragmentSave();
        }

        // Bookmark visibility is recomputed after the viewport fields are updated, so it sees the
        // flushed range.
        await UpdateBookmarkStateFromCfiAsync();
    }

    /// <summary>
    /// Start CFI currently displayed on the active paged page, taken from the
    /// pagination data of the current chapter.
    /// </summary>
    private bool TryGetCurrentPageStartCfi(out string? cfi)
    {
        cfi = null;

        if (_chapterPage <= 0 || _paginationData == null || !IsChapterPaginationReady(ChapterIndex))
            return false;
        if (!_paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var range) || range.Count <= 0)
            return false;

        // _chapterPage is 1-based and is clamped into the chapter's range. Example: StartIndex 40,
        // Count 5 and page 7 give pageIndex 4 and global index 44.
        var pageIndex = Math.Clamp(_chapterPage - 1, 0, range.Count - 1);
        var globalIndex = range.StartIndex + pageIndex;
        // Guards against pagination data whose chapter ranges run past AllCfis.
        if (globalIndex < 0 || globalIndex >= _paginationData.AllCfis.Count)
            return false;

        cfi = _paginationData.AllCfis[globalIndex];
        return !string.IsNullOrWhiteSpace(cfi);
    }

    private void DismissStatus()
    {
        _statusMessageCts?.Cancel();
        StatusMessage = null;
    }

    private PendingBookmarkNavigation? GetCurrentChapterPendingBookmarkNavigation()
    {
        // The component's own pending navigation wins over the sidebar's. Either one counts only
        // for the current chapter and with a non-blank CFI.
        var local = _pendingBookmarkNavigation;
        if (local?.ChapterIndex == ChapterIndex && !string.IsNullOrWhiteSpace(local.Cfi))
            return local;

        if (string.IsNullOrWhiteSpace(BookId))
            return null;

        var pending = SidebarState.GetPendingBookmarkJump(BookId);
        if (pending.HasValue && pending.Value.ChapterIndex == ChapterIndex && !string.IsNullOrWhiteSpace(pending.Value.Cfi))
            return new PendingBookmarkNavigation(pending.Value.BookmarkId, pending.Value.ChapterIndex, pending.Value.Cfi, true);

        return null;
    }

    private string? GetPendingBookmarkIdForChapter(int chapterIndex)
    {
        var local = _pendingBookmarkNavigation;
        // Unlike GetCurrentChapterPendingBookmarkNavigation, this needs a bookmark id rather than
        // a CFI, and it takes any chapter index.
        if (local?.ChapterIndex == chapterIndex && !string.IsNullOrWhiteSpace(local.BookmarkId))
            return local.BookmarkId;

        if (string.IsNullOrWhiteSpace(BookId))
            return null;

        var pending = SidebarState.GetPendingBookmarkJump(BookId);
        if (pending.HasValue && pending.Value.ChapterIndex == chapterIndex && !string.IsNullOrWhiteSpace(pending.Value.BookmarkId))
            return pending.Value.BookmarkId;

        return null;
    }

    private async Task RefreshNavigationNoticeAsync()
    {
        var nextNotice = BuildRequestedNavigationNotice();
        // Nothing to do if the same notice is already requested, and it is either a hide request
        // or that notice is already on screen.
        if (EqualityComparer<ReaderNavigationNotice?>.Default.Equals(_navigationNoticeRequest, nextNotice)
            && (nextNotice is null || EqualityComparer<ReaderNavigationNotice?>.Default.Equals(_navigationNotice, nextNotice)))
        {
            return;
        }

        _navigationNoticeRequest = nextNotice;
        // Every real change bumps the version. Delayed show and hide calls compare against it and
        // drop themselves once a newer request has replaced them.
        var version = ++_navigationNoticeVersion;

        if (nextNotice is null)
        {
            // HideNavigationNoticeWhenAllowedAsync respects a minimum visibility
            // window (_navigationNoticeMinVisibleMs) before hiding the notice.
            if (_navigationNotice is null) return;
            await RunNavigationNoticeTransitionAsync(() => HideNavigationNoticeWhenAllowedAsync(version));
            return;
        }

        // A notice already on screen swaps its text at once, with no show delay and no
        // minimum-visibility wait.
        if (_navigationNotice is not null)
        {
            var changed = !EqualityComparer<ReaderNavigationNotice?>.Default.Equals(_navigationNotice, nextNotice);
            _navigationNotice = nextNotice;
            if (changed)
                await InvokeStateHasChangedSafeAsync();

            return;
        }

        await RunNavigationNoticeTransitionAsync(() => ShowNavigationNoticeWhenNeededAsync(nextNotice, version));
    }

    private ReaderNavigationNotice? BuildRequestedNavigationNotice()
    {
        // A pending bookmark jump takes priority over a pending page jump for the notice text.
        if (_pendingBookmarkNavigation is not null)
            return new ReaderNavigationNotice(L("Reader.NavigationPreparing"), L("Reader.NavigationPreparingBookmark"), CanCancel: true);

        if (_pendingPagedNavigation is not null)
            return new ReaderNavigationNotice(L("Reader.NavigationPreparing"), L("Reader.NavigationPreparingPage"), CanCancel: true);

        return null;
    }

    private async Task ShowNavigationNoticeWhenNeededAsync(ReaderNavigationNotice notice, int version)
    {
        if (_navigationNoticeDelayMs > 0)
        {
            try
            {
                await Task.Delay(_navigationNoticeDelayMs);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }

        // After the delay, do nothing if a newer request was made, the request changed, or a
        // notice is already showing.
        if (version != _navigationNoticeVersion
            || !EqualityComparer<ReaderNavigationNotice?>.Default.Equals(_navigationNoticeRequest, notice)
            || _navigationNotice is not null)
        {
            return;
        }

        _navigationNotice = notice;
        _navigationNoticeShownAt = DateTimeOffset.UtcNow;
        await InvokeStateHasChangedSafeAsync();
    }

    private async Task HideNavigationNoticeWhenAllowedAsync(int version)
    {
        if (_navigationNoticeShownAt.HasValue && _navigationNoticeMinVisibleMs > 0)
        {
            var remaining = _navigationNoticeShownAt.Value.AddMilliseconds(_navigationNoticeMinVisibleMs) - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(remaining);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }
        }

        // The hide is dropped if any notice was requested again during the wait.
        if (version != _navigationNoticeVersion || _navigationNoticeRequest is not null)
            return;

        _navigationNotice = null;
        _navigationNoticeShownAt = null;
        await InvokeStateHasChangedSafeAsync();
    }

    private async Task InvokeStateHasChangedSafeAsync()
    {
        try { await InvokeAsync(StateHasChanged); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// When InvokeAsync throws InvalidOperationException, the transition runs directly on the
    /// current context instead.
    /// </summary>
    private async Task RunNavigationNoticeTransitionAsync(Func<Task> transition)
    {
        try
        {
            await InvokeAsync(transition);
        }
        catch (InvalidOperationException)
        {
            await transition();
        }
    }

    /// <summary>
    /// With no id, both the local and sidebar pending jumps are cleared unconditionally. With an
    /// id, only a matching jump is cleared.
    /// </summary>
    private void ClearPendingBookmarkNavigation(string? bookmarkId = null)
    {
        if (bookmarkId is null || _pendingBookmarkNavigation?.BookmarkId == bookmarkId)
            _pendingBookmarkNavigation = null;

        if (string.IsNullOrWhiteSpace(BookId))
            return;

        var pending = SidebarState.GetPendingBookmarkJump(BookId);
        if (pending.HasValue)
        {
            if (bookmarkId is null || pending.Value.BookmarkId == bookmarkId)
                SidebarState.SetPendingBookmarkJump(BookId, null);
        }
    }

    private async Task CancelPendingNavigationAsync()
    {
        _pendingPagedNavigation = null;
        ClearPendingBookmarkNavigation();
        await RefreshNavigationNoticeAsync();
    }

    private bool IsLoadingPreparationStatus()
    {
        return IsPreparationLikeStatus(StatusMessage);
    }

    private bool IsPreparationLikeStatus(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        var trimmed = message.Trim();
        // Exact matches against the localized preparation messages come first.
        if (string.Equals(trimmed, L("Reader.PaginationPending"), StringComparison.Ordinal)
            || string.Equals(trimmed, L("Reader.NavigationPreparing"), StringComparison.Ordinal)
            || string.Equals(trimmed, L("Reader.NavigationPreparingBookmark"), StringComparison.Ordinal)
            || string.Equals(trimmed, L("Reader.NavigationPreparingPage"), StringComparison.Ordinal))
        {
            return true;
        }

        // Substring fallback over fixed Chinese fragments in both simplified and traditional
        // forms. It catches status texts that don't equal a localized key exactly.
        return trimmed.Contains("分页", StringComparison.Ordinal)
            || trimmed.Contains("分頁", StringComparison.Ordinal)
            || trimmed.Contains("翻页", StringComparison.Ordinal)
            || trimmed.Contains("翻頁", StringComparison.Ordinal)
            || trimmed.Contains("准备", StringComparison.Ordinal)
            || trimmed.Contains("準備", StringComparison.Ordinal);
    }

    private async Task ShowTransientStatusAsync(string message, int delayMs = 2200)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        var changed = !string.Equals(StatusMessage, message, StringComparison.Ordinal);
        StatusMessage = message;
        if (changed)
        {
            try { await InvokeAsync(StateHasChanged); } catch (InvalidOperationException) { }
        }

        // Cancel the previous hide timer so an older timer cannot clear this newer message early.
        _statusMessageCts?.Cancel();
        var cts = new CancellationTokenSource();
        _statusMessageCts = cts;

        await RefreshNavigationNoticeAsync();
        // Fire-and-forget. The hide only clears the status if it still equals this message.
        _ = HideStatusAfterDelayAsync(message, delayMs, cts.Token);
    }

    private async Task HideStatusAfterDelayAsync(string message, int delayMs, CancellationToken token)
    {
        try
        {
            await Task.Delay(delayMs, token);
            if (token.IsCancellationRequested)
                return;

            if (!string.Equals(StatusMessage, message, StringComparison.Ordinal))
                return;

            StatusMessage = null;
            await RefreshNavigationNoticeAsync();
            try { await InvokeAsync(StateHasChanged); } catch (InvalidOperationException) { }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Toggle read-aloud: start if stopped, pause if playing, resume if paused.</summary>
    public async Task ToggleReadAloud()
    {
        if (ReadAloudPlugin == null)
        {
            return;
        }

        // Let plugin manage toggle; state and UI are updated via events
        if (_readAloudActive && (ReadAloudPlugin.IsPlaying || ReadAloudPlugin.IsPaused))
        {
            if (ReadAloudPlugin.IsPlaying)
                await ReadAloudPlugin.PauseAsync();
            else
                await ReadAloudPlugin.ResumeAsync();
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Stop if already playing/paused before starting fresh
        if (ReadAloudPlugin.IsPlaying || ReadAloudPlugin.IsPaused)
            await ReadAloudPlugin.StopAsync();

        // Prepare TTS sentences in a single JS call
        try
        {
            var result = await JsBridge.PrepareTtsSentencesAsync<PrepareTtsResult>(_frameId);

            // Nothing is subscribed when there are no sentences. Any earlier playback has already
            // been stopped by then.
            if (result?.Sentences is not { Length: > 0 })
                return;

            // Build TtsSentence list from JS result
            var ttsSentences = result.Sentences
                .Select(s => new TtsSentence(s.Index, s.Text))
                .ToList();

            // Subscribe to events for highlight / playback end
            ReadAloudPlugin.OnHighlightChanged += OnReadAloudHighlight;
            ReadAloudPlugin.OnPlaybackEnded += OnReadAloudEnded;

            // Mark active before starting so that concurrent ToggleReadAloud
            // clicks during TTS warm-up don't see _readAloudActive == false
            _readAloudActive = true;
            await ReadAloudPlugin.StartAsync(ttsSentences, BookLanguage, result.StartIndex, _readAloudSpeed);
            // Re-render UI so the pause/stop overlay icons appear
            await InvokeAsync(StateHasChanged);
        }
        catch (JSException ex)
        {
            _readAloudActive = false;
            ReadAloudPlugin.OnHighlightChanged -= OnReadAloudHighlight;
            ReadAloudPlugin.OnPlaybackEnded -= OnReadAloudEnded;
            StatusMessage = string.Format(L("Reader.ReadAloudError"), ex.Message);
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task StopReadAloud()
    {
        if (ReadAloudPlugin == null) return;
        _readAloudActive = false;
        ReadAloudPlugin.OnHighlightChanged -= OnReadAloudHighlight;
        ReadAloudPlugin.OnPlaybackEnded -= OnReadAloudEnded;
        await ReadAloudPlugin.StopAsync();

        try { await JsBridge.ClearTtsHighlightAsync(_frameId); } catch { }
        await InvokeAsync(StateHasChanged);
    }

    private void OnReadAloudHighlight(int sentenceIndex)
    {
        _ = InvokeAsync(async () =>
        {
            try { await JsBridge.HighlightTtsSentenceAsync(_frameId, sentenceIndex, _readAloudSpeed); }
            catch (JSException) { }
        });
    }

    private void OnReadAloudEnded()
    {
        _ = InvokeAsync(async () =>
        {
            _readAloudActive = false;
            // The null-forgiving use relies on these handlers being attached only while
            // ReadAloudPlugin was non-null.
            ReadAloudPlugin!.OnHighlightChanged -= OnReadAloudHighlight;
            ReadAloudPlugin!.OnPlaybackEnded -= OnReadAloudEnded;
            try { await JsBridge.ClearTtsHighlightAsync(_frameId); } catch { }
            StateHasChanged();
        });
    }

    /// <summary>Get the current CFI position shown in the reader. Returns null if CFI is unavailable.</summary>
    public async Task<string?> GetCurrentCfiAsync()
    {
        return await JsBridge.GetCurrentCfiAsync(_frameId);
    }

    /// <summary>Toggle Easy Read on the current page.</summary>
    public async Task ToggleEasyReadAsync(bool enable, int mode = 0, int langCount = 0, bool wordOverlay = false)
    {
        await JsBridge.ToggleEasyReadAsync(_frameId, enable, mode, langCount, wordOverlay);
    }

    /// <summary>Set the global language configuration before enabling Easy Read pages.</summary>
    public async Task SetLanguageConfigAsync(string sourceLang, string targetLang, string[] trsLangs)
    {
        await JsBridge.SetLanguageConfigAsync(sourceLang, targetLang, trsLangs);
    }

    /// <summary>Reapply current reader styles to the content frame.</summary>
    public async Task ReapplyStylesAsync()
    {
        if (_stylesApplied)
            await ApplyStylesBatchAsync();
    }

    /// <summary>Push streamed sentences to the reader's JS.</summary>
    public async Task PushStreamedSentencesAsync(Dictionary<string, string[]> sentences, int completed, int total, Dictionary<string, string>? sentenceTexts = null, int? sessionId = null)
    {
        await JsBridge.PushStreamedSentencesAsync(_frameId, sentences, completed, total, sentenceTexts, sessionId);
    }

    /// <summary>Invalidate a parallel-translation session before cancelling tasks on the server.</summary>
    public async Task SetParallelTranslationSessionAsync(int sessionId)
    {
        await JsBridge.SetParallelTranslationSessionAsync(_frameId, sessionId);
    }

    /// <summary>Get all paragraph texts from the current page (used for parallel translation).</summary>
    public async Task<string?> GetParagraphTextsAsync()
    {
        return await JsBridge.GetParagraphTextsAsync(_frameId);
    }

    /// <summary>Return the visible viewport text.</summary>
    public async Task<string?> GetViewportRangeAsync()
    {
        return await JsBridge.GetViewportRangeAsync(_frameId);
    }

    /// <summary>
    /// Push streamed translated sentences into the current frame's
    /// content view.
    /// </summary>
    public async Task PushStreamedContentViewSentencesAsync(
        Dictionary<string, string[]> sentences,
        Dictionary<string, string>? sentenceTexts = null)
    {
        await JsBridge.PushStreamedContentViewSentencesAsync(_frameId, sentences, sentenceTexts);
    }

    /// <summary>Push a word-annotation result envelope into this reader frame.</summary>
    public async Task PushAnnotationResultAsync(string resultJson)
    {
        await JsBridge.PushAnnotationResultAsync(_frameId, resultJson);
    }

    /// <summary>Check whether the current page contains visible word-annotation popups.</summary>
    public async Task<bool> HasVisibleWordAnnotationsAsync()
    {
        return await JsBridge.HasVisibleWordAnnotationsAsync(_frameId);
    }

    /// <summary>Trigger chapter-retranslation on the current page.</summary>
    public async Task RetranslateChapterAsync() => await JsBridge.RetranslateChapterAsync(_frameId);

    /// <summary>
    /// Toggle automatic word annotation.
    /// </summary>
    public async Task EnableAutoAnnotationAsync(bool enable) =>
        await JsBridge.EnableAutoAnnotationAsync(_frameId, enable);

    /// <summary> Return the parallel translator availability for the active reader frame.</summary>
    public async Task<(int Total, int Ready)> GetParallelInfoAsync()
    {
        return await JsBridge.GetParallelInfoAsync(_frameId);
    }

    [JSInvokable]
    public void OnContentReady()
    {
        // Cleared synchronously, so the content counts as visible even if InvokeAsync throws.
        _contentHidden = false;
        try
        {
            InvokeAsync(async () =>
            {
                if (OnReaderContentReady.HasDelegate)
                    await OnReaderContentReady.InvokeAsync();
                StateHasChanged();
            });
        }
        catch (InvalidOperationException) { }
    }

    [JSInvokable]
    public async Task OnBoundarySwipe(string direction)
    {
        // Direction matching ignores case. Any value other than "next" or "prev" is ignored.
        if (string.Equals(direction, "next", StringComparison.OrdinalIgnoreCase))
            await NextChapterAsync();
        else if (string.Equals(direction, "prev", StringComparison.OrdinalIgnoreCase))
            await PrevChapterAsync();
    }

    [JSInvokable]
    public Task SetLastAction()
    {
        return Task.CompletedTask;
    }
}
