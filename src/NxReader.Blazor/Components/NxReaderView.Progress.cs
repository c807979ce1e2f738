/*
 * Tracks reading progress for the reader component and turns it into persisted state and
 * progress-bar values. The content frame calls the [JSInvokable] methods with the visible page,
 * its CFI range and a scroll fraction. Those reports drive dwell-based read-range tracking,
 * position saving, pending restore or chapter-fraction navigation, and the end of chapter
 * transitions. Background pagination results are merged into _paginationData, which the percentage
 * helpers use to map between global pages, chapters and scrubber percentages. The scrubber
 * handlers run the reverse mapping, from a percentage to a chapter and page, then resync
 * _scrubberValue and the label from the actual position once navigation settles.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace NxReader.Blazor.Components;

/// <summary>
/// Reader wrapper — Blazor component that renders reader content.
/// </summary>
public partial class NxReaderView : ComponentBase, IDisposable
{
    #region Callbacks from child components

    /// <summary>Called by the content-view frame when the visible page changes.</summary>
    [JSInvokable]
    public async Task OnPagePositionChanged(
        int currentPage,
        int totalPages,
        string? startCfi = null,
        string? endCfi = null,
        double scrollFraction = -1)
    {
        // ── Dwell tracking ──
        // A range is only considered "read" after the user stays on
        // the same page for at least _dwellThresholdMs. This prevents
        // rapid page-flipping from marking large chunks of text as read.
        bool fragmentAdded = false;
        // Dwell tracking needs both CFI bounds; a report without a range leaves any running dwell
        // untouched, so its timer keeps counting from its original start.
        if (!string.IsNullOrWhiteSpace(startCfi) && !string.IsNullOrWhiteSpace(endCfi))
        {
            // Ranges are compared by exact string equality, so a change in either bound counts as
            // leaving the page.
            bool sameRange = startCfi == _dwellStartCfi && endCfi == _dwellEndCfi;

            if (sameRange)
            {
                // Same page — check if dwell threshold elapsed
                var elapsed = (DateTime.UtcNow - _dwellStartTime).TotalMilliseconds;
                // The threshold was fixed when this dwell began; e.g. with a 4000 ms threshold, a
                // repeat report for the same range after 5000 ms records it.
                if (elapsed >= _dwellThresholdMs)
                {
                    // The range is recorded, saved and reflected in the completion percentage in
                    // that order, so the displayed completion includes the new fragment.
                    _cfiFragments.AddReadRange(startCfi!, endCfi!, ChapterIndex);
                    ScheduleFragmentSave();
                    UpdateCompletionPct();
                    fragmentAdded = true;
                    // Reset so we don't re-track the same range
                    _dwellStartCfi = null;
                    // With both bounds cleared, the next report for this page goes down the
                    // new-range path and starts a fresh dwell, so the same range can be recorded
                    // again only after another full threshold.
                    _dwellEndCfi = null;
                }
            }
            else
            {
                // Different range — finalize previous dwell if any
                if (_dwellStartCfi is not null && _dwellEndCfi is not null)
                {
                    // Leaving a page also completes a dwell, measured when the new range arrives;
                    // e.g. a 3000 ms threshold and 3500 ms on the old page records the old range
                    // before tracking the new one.
                    var prevElapsed = (DateTime.UtcNow - _dwellStartTime).TotalMilliseconds;
                    if (prevElapsed >= _dwellThresholdMs)
                    {
                        // The chapter index captured at dwell start is used, because ChapterIndex
                        // may already belong to the newly shown chapter.
                        _cfiFragments.AddReadRange(_dwellStartCfi, _dwellEndCfi, _dwellSpineIndex);
                        ScheduleFragmentSave();
                        UpdateCompletionPct();
                        fragmentAdded = true;
                    }
                }

                // Start dwelling on this new range
                _dwellStartCfi = startCfi;
                _dwellEndCfi = endCfi;
                // The chapter and start time are captured together so a later finalize records the
                // range against the chapter it was seen in.
                _dwellSpineIndex = ChapterIndex;
                _dwellStartTime = DateTime.UtcNow;
                // Recalibrate threshold using the maximum readCount from overlapping
                // existing fragments, the estimated text size and the book language.
                var existingMax = _cfiFragments.GetMaxReadCount(startCfi, endCfi);
                // Each new range gets its own threshold from the estimated text size, the highest
                // read count among overlapping fragments, and the book language.
                _dwellThresholdMs = DwellThresholdEstimator.EstimateMs(
                    EstimateCharCount(startCfi, endCfi), existingMax, BookLanguage);
            }
        }

        // Check if the page actually changed before any early-return guard.
        bool pageChanged =
            _chapterPage != currentPage
            || _chapterTotalPages != totalPages;

        // Page fields are updated before the restore and persistence checks below, which read them
        // through pageChanged.
        if (pageChanged)
        {
            _chapterPage = currentPage;
            _chapterTotalPages = totalPages;
        }

        // After background pagination finishes, the live frame may still be on the chapter's
        // first page. Navigate once to the pending restore page.
        bool suppressPositionPersistence = false;
        // Restore navigation applies only to paged chapter navigation and only while a positive
        // restore page is pending.
        if (UsesPagedChapterNavigation() && _pendingRestorePageAfterPagination is int restorePage && restorePage > 0)
        {
            if (currentPage == restorePage)
            {
                // Reaching the restore page clears both the pending page and the in-flight flag,
                // which ends the restore and lets persistence resume.
                _pendingRestorePageAfterPagination = null;
                _pendingRestorePageNavigationInFlight = false;
            }
            else
            {
                // Hold off persisting progress while the frame has not yet
                // reached the restore page.
                suppressPositionPersistence = true;

                // Navigation starts only when the chapter has enough pages and none is in flight;
                // e.g. restore page 12 with totalPages 8 waits for a later report with more pages.
                if (totalPages >= restorePage && !_pendingRestorePageNavigationInFlight)
                {
                    _pendingRestorePageNavigationInFlight = true;
                    // Navigation runs through InvokeAsync without awaiting, so this callback
                    // returns at once; the in-flight flag is reset only on failure so a later
                    // report can retry, and on success it stays set until the frame reports the
                    // restore page.
                    _ = InvokeAsync(async () =>
                    {
                        try
                        {
                            await NavigateToChapterPageAsync(restorePage);
                        }
                        catch
                        {
                            _pendingRestorePageNavigationInFlight = false;
                        }
                    });
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(startCfi) && !string.IsNullOrWhiteSpace(endCfi))
        {
            // The latest visible CFI bounds are kept for bookmark checks and position saving.
            _viewportStartCfi = startCfi;
            _viewportEndCfi = endCfi;

            // Compute viewport width percentage
            if (_paginationData is not null && _paginationData.TotalPages > 0)
            {
                // Width is the count of chapter-local pages the viewport spans over the global
                // total; e.g. local indices 3 to 4 give 2 pages, and 2 of 200 pages gives 1%.
                var visiblePages = _paginationData.ChapterLocalIndexOf(endCfi, ChapterIndex)
                                 - _paginationData.ChapterLocalIndexOf(startCfi, ChapterIndex) + 1;
                _viewportWidthPct = (double)visiblePages / _paginationData.TotalPages * 100.0;
            }

            // Bookmark state is refreshed from the new range before the parent is notified and the
            // position is saved.
            await UpdateBookmarkStateFromCfiAsync();

            // Notify parent that viewport changed (for tour mode to update highlight)
            _ = OnViewportChanged.InvokeAsync();

            // Only save on page change, or on every report when chapter
            // navigation is not paged.
            if (!string.IsNullOrWhiteSpace(BookId)
                && (pageChanged || !UsesPagedChapterNavigation())
                && !suppressPositionPersistence)
            {
                // The saved position uses the reported start CFI and page; suppression during a
                // pending restore keeps a first-page report from overwriting the stored position.
                await PositionStore.SetAsync(
                    BookId,
                    CreateReadingPosition(ChapterIndex, startCfi, currentPage));
            }
        }

        // Fall back to a viewport width of one page of the global pagination.
        if (_viewportWidthPct <= 0 && _paginationData is not null && _paginationData.TotalPages > 0)
        {
            // The fallback width is one global page; e.g. 250 total pages gives 0.4%.
            _viewportWidthPct = 100.0 / _paginationData.TotalPages;
        }

        // A negative fraction means no scroll fraction was reported; the 0.001 tolerance keeps
        // scroll jitter from causing renders. The value is stored even when negative, which makes
        // the percentage helpers fall back to page numbers.
        bool fractionChanged = scrollFraction >= 0 && Math.Abs(_chapterScrollFraction - scrollFraction) > 0.001;
        _chapterScrollFraction = scrollFraction;

        // Skip re-render when only internal tracking state changed but
        // no visible UI (progress number, page text, transition state)
        // needs updating.
        if (!pageChanged && _pendingChapterFraction is null && !fractionChanged && _transitionDir is null)
        {
            // Nothing visible changed except possibly the completion percentage, so a render is
            // requested only when a fragment was recorded.
            if (fragmentAdded) InvokeAsync(StateHasChanged);
            return;
        }

        // Navigate within paginated chapter if pending fraction is set
        // (from prev/next chapter jump).
        if (_pendingChapterFraction is { } chapterFraction)
        {
            // The pending fraction is consumed once, whether or not it leads to navigation.
            _pendingChapterFraction = null;
            // Fractions of 0.99 or more leave the frame on its current page, as do chapters
            // reporting no pages.
            if (totalPages > 0 && chapterFraction < 0.99)
            {
                // Fraction to 1-based page; e.g. 0.5 of 10 pages gives (int)5 + 1 = page 6,
                // clamped to 1..totalPages.
                int targetPage = Math.Clamp((int)(chapterFraction * totalPages) + 1, 1, totalPages);
                if (targetPage != currentPage)
                {
                    // The jump runs through InvokeAsync without awaiting, and a JSException from
                    // it is swallowed.
                    _ = InvokeAsync(async () =>
                    {
                        try
                        {
                            await NavigateToChapterPageAsync(targetPage);
                        }
                        catch (JSException)
                        {
                            // Page navigation fails if another JS function
                            // was already running.  Ignore.
                        }
                    });
                }
            }
        }

        // Any pending bookmark is handled once the frame has reported its position.
        await TryConsumePendingBookmarkAsync();

        // Update scrubber value when user is not manually scrubbing
        if (!_isScrubbing)
        {
            // While the user drags, the scrubber keeps the dragged value instead of following the
            // reported position.
            _scrubberValue = CalculateCurrentPercentage();
        }

        // Finish a pending chapter transition with a fade-out. When the
        // transition waits for the last page, hold until it is reached.
        if (_transitionDir is not null && !_transitionFading)
        {
            // With a wait on the last page, the transition holds until currentPage reaches
            // totalPages; a chapter reporting zero pages does not hold.
            bool lastPageNotReached = _transitionWaitForLastPage
                                  && totalPages > 0 && currentPage < totalPages;
            if (lastPageNotReached)
            {
                // Last page not reached yet: keep waiting.
                InvokeAsync(StateHasChanged);
                // Returning here keeps the transition pending so a later report can finish it.
                return;
            }

            // The wait is cleared before the fade starts, so later reports do not hold again.
            _transitionWaitForLastPage = false;

            // Fade out current chapter, then switch
            _ = InvokeAsync(async () =>
            {
                try
                {
                    // The fade waits for the frame layout to settle; a failed probe does not stop
                    // the fade.
                    await JsBridge.WaitForLayoutStableAsync(_frameId);
                }
                catch
                {
                    // Ignore: fade-out continues even if stability probe fails
                }

                // Two renders frame the fade: one shows the fading state, and after 350 ms the
                // second clears the transition entirely.
                _transitionFading = true;
                StateHasChanged();
                await Task.Delay(350);
                _transitionDir = null;
                _transitionFading = false;
                StateHasChanged();
            });

            // This path already renders inside the fade task, so the common render below is
            // skipped.
            return;
        }

        // Every report that reaches this point, such as a page change, a pending fraction or a
        // scroll change, ends in one render.
        InvokeStateHasChangedSafeAsync();
    }

    /// <summary>
    /// Estimates the approximate number of characters in the DOM range
    /// between <paramref name="startCfi"/> and <paramref name="endCfi"/>
    /// by comparing their top-level block indices derived from the CFI strings.
    /// Used to compute a content-relative dwell threshold.
    /// </summary>
    private static int EstimateCharCount(string startCfi, string endCfi)
    {
        // Both ends go through the same block extraction, so a CFI without a "!/4/N" step counts
        // as block 0.
        int blockStart = ExtractBlockIndex(startCfi);
        int blockEnd   = ExtractBlockIndex(endCfi);
        // The span is at least one block; e.g. blocks 16 to 20 give 5, while an end before the
        // start gives 1.
        int blockSpan  = Math.Max(1, blockEnd - blockStart + 1);
        // The estimate is linear in the block span; e.g. 5 blocks give 5 × AvgCharsPerBlock
        // characters.
        return blockSpan * AvgCharsPerBlock;
    }

    /// <summary>
    /// Extracts a top-level block element index from a (possibly range) CFI:
    ///   epubcfi(/6/8!/4/34,/1:278,/1:609)  →  34/2-1 = 16
    /// Returns 0 when no "!/4/N" step is present.
    /// </summary>
    private static int ExtractBlockIndex(string cfi)
    {
        // !/4/N format — N/2 gives 0-based block index
        var m = Regex.Match(cfi, @"!/4/(\d+)");
        // Only the first "!/4/N" match is used; N = 34 gives 16, N = 2 gives 0, and N of 0 or 1 is
        // clamped to 0. A number too large for int fails TryParse and yields 0.
        if (m.Success && int.TryParse(m.Groups[1].Value, out int n))
            return Math.Max(0, n / 2 - 1);

        return 0;
    }

    private async Task GenerateContentViewPaginationAsync()
    {
        try
        {
            // Errors from rebuilding the current chapter's pagination are logged to the console
            // and not rethrown to the caller.
            await RebuildCurrentChapterPaginationAsync(true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NxReaderView] GenerateContentViewPaginationAsync error: {ex.Message}");
        }
    }

    [JSInvokable]
    public async Task OnBackgroundChapterPaginated(int chapterIndex, string paginationJson)
    {
        // Unparseable or empty chapter results are ignored, so existing pagination data stays in
        // place.
        var chapterPagination = PaginationData.FromJson(paginationJson);
        if (chapterPagination is null || chapterPagination.TotalPages <= 0) return;

        if (_paginationData is not null)
        {
            // Chapter results are merged into the existing data; the first result becomes the data
            // itself.
            _paginationData = PaginationData.MergeChapter(_paginationData, chapterIndex, chapterPagination);
        }
        else
        {
            _paginationData = chapterPagination;
        }

        if (chapterIndex == ChapterIndex)
        {
            // Stamping the current load generation marks the current chapter's pagination as
            // belonging to the active load.
            _currentChapterPaginationGeneration = _loadGeneration;
        }

        if (_paginationData is not null && _paginationData.TotalPages > 0)
        {
            // Before the frame reports a range, the viewport width falls back to one global page.
            _viewportWidthPct = 1.0 / _paginationData.TotalPages * 100.0;
        }

        UpdateCompletionPct();
        _scrubberValue = CalculateCurrentPercentage();
        // A paged navigation that was waiting for pagination data is retried now that more ranges
        // exist.
        await TryConsumePendingPagedNavigationAsync();
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task OnBackgroundPaginationComplete(string fullPaginationJson)
    {
        // Full results replace the current data outright; if parsing fails, _paginationData
        // becomes null and the percentage helpers fall back to chapter counts.
        _paginationData = PaginationData.FromJson(fullPaginationJson);
        if (_paginationData is not null)
        {
            if (_paginationData.TotalPages > 0)
            {
                _viewportWidthPct = 1.0 / _paginationData.TotalPages * 100.0;
            }
            UpdateCompletionPct();
            _scrubberValue = CalculateCurrentPercentage();
        }

        // Pending navigation and a pending bookmark are retried against the complete pagination
        // before the render.
        await TryConsumePendingPagedNavigationAsync();
        await TryConsumePendingBookmarkAsync();
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task<string> GetBackgroundPaginationCache(string signatureHash)
    {
        // An empty string is returned for a cache miss or for a missing book or hash, so the JS
        // caller gets a string in every case.
        if (string.IsNullOrWhiteSpace(BookId) || string.IsNullOrWhiteSpace(signatureHash)) return "";

        var cached = await ReadProgress.GetPaginationJsonBySignatureAsync(BookId, signatureHash);
        return cached ?? "";
    }

    [JSInvokable]
    public async Task SaveBackgroundPaginationCache(string signatureHash, string signatureJson, string paginationJson)
    {
        // All four values are required; if any is blank, the save is skipped.
        if (string.IsNullOrWhiteSpace(BookId) || string.IsNullOrWhiteSpace(signatureHash)
            || string.IsNullOrWhiteSpace(signatureJson) || string.IsNullOrWhiteSpace(paginationJson))
        {
            return;
        }

        await ReadProgress.SavePaginationJsonBySignatureAsync(
            BookId, signatureHash, signatureJson, paginationJson);
    }

    /// <summary>Returns the chapter HTML used for pagination, or an empty string when out of range.</summary>
    [JSInvokable]
    public async Task<string> GetChapterHtmlForPagination(int chapterIndex)
    {
        // Out-of-range indices and a missing book give an empty string, as does a null result from
        // the content provider.
        if (Book is null || chapterIndex < 0 || chapterIndex >= Book.Chapters.Count)
        {
            return "";
        }

        return await ContentProvider.GetChapterHtmlAsync(BookId, chapterIndex) ?? "";
    }

    private async Task StartBackgroundPaginationAsync(
        string currentChapterPaginationJson,
        PaginationData? currentChapterPagination)
    {
        if (Book is null) return;

        try
        {
            // The array holds width then height; a zero-sized frame cannot be paginated, so the
            // method returns without starting.
            var iframeSize = await JsBridge.GetReaderIframeSizeAsync(_frameId);
            int iframeWidth  = iframeSize[0];
            int iframeHeight = iframeSize[1];
            if (iframeWidth <= 0 || iframeHeight <= 0) return;

            // Font size scales a 16 px base; e.g. scale 1.25 gives 20 px, and an unset scale gives
            // 16.
            int fontSizePx = (int)Math.Round((_styleSettings.FontSizeScale ?? 1.0) * 16);
            string fontFamily = GetResolvedFontFamilyCss();
            // Only "1" and "2" map to fixed column counts; any other mode is sent as 0.
            int columns = _styleSettings.ColumnMode switch { "1" => 1, "2" => 2, _ => 0 };
            // The column gap converts rem to pixels at 16 px per rem; the default 3 rem gives 48
            // px.
            int columnGap = (int)((_styleSettings.ColumnGapRem ?? 3.0) * 16);
            double minColumnWidth = _styleSettings.MinColumnWidthRem ?? 18.0;
            string lineHeightStr = _styleSettings.LineHeight ?? "";
            // Line height is parsed with the invariant culture, so "1.8" reads the same under any
            // locale; blank or invalid text gives 1.5.
            double lineHeight = double.TryParse(lineHeightStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double lhParsed) ? lhParsed : 1.5;

            var signature = BuildPaginationSignature(
                iframeWidth, iframeHeight, fontSizePx, fontFamily,
                lineHeight, columns, columnGap, minColumnWidth);
            string signatureHash = signature.ComputeHash();
            string signatureJson = signature.ToStableJson();
            // The hash and JSON are kept on the component for use after this call returns.
            _paginationSignatureHash = signatureHash;
            _paginationSignatureJson = signatureJson;

            // A cached full pagination for the same signature is shown at once, with the freshly
            // paginated current chapter merged over it.
            string? expandedCachedJson = await ReadProgress.GetPaginationJsonBySignatureAsync(BookId, signatureHash);
            if (!string.IsNullOrWhiteSpace(expandedCachedJson))
            {
                var expanded = PaginationData.FromJson(expandedCachedJson);
                if (expanded is not null)
                {
                    _paginationData = PaginationData.MergeChapter(expanded, ChapterIndex, currentChapterPagination);
                    if (_paginationData.TotalPages > 0)
                        _viewportWidthPct = 1.0 / _paginationData.TotalPages * 100.0;
                    UpdateCompletionPct();
                    _scrubberValue = CalculateCurrentPercentage();
                    await InvokeAsync(StateHasChanged);
                }
            }

            // Build payload and delegate to JS.
            string payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                bookId = BookId,
                currentChapterIndex = ChapterIndex,
                totalChapters = Book.Chapters.Count,
                signatureHash,
                signatureJson,
                currentChapterPaginationJson,
                options = new
                {
                    iframeWidth,
                    iframeHeight,
                    fontSize = fontSizePx,
                    fontFamily,
                    lineHeight,
                    padding = 0,
                    columns,
                    columnGap,
                    minColumnWidth,
                    scrollMode = EffectiveScrollMode,
                    fontWeight = _styleSettings.IsBold ? "bold" : "",
                    textAlign = _styleSettings.IsJustified ? "justify" : "",
                    letterSpacing = _styleSettings.LetterSpacing ?? "",
                    wordSpacing = _styleSettings.WordSpacing ?? "",
                    annotationMode = GetPendingAnnotationModeLabel()
                },
                contentCss = ContentCss ?? "",
                contentBaseUrl = ContentBaseUrl ?? ""
            });
            // The payload repeats the signature's layout values, so the JS side paginates under
            // the settings the hash describes.
            await JsBridge.StartBackgroundPaginationAsync(_frameId, payload);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NxReaderView] StartBackgroundPagination error: {ex.Message}");
        }
    }

    private PaginationSignature BuildPaginationSignature(
        int iframeWidth,
        int iframeHeight,
        int fontSizePx,
        string fontFamily,
        double lineHeight,
        int columns,
        int columnGap,
        double minColumnWidth)
    {
        // The signature holds every layout input; a change in any field, including the content CSS
        // hash or content version, yields a different hash and so a cache miss.
        return new PaginationSignature
        {
            ReaderMode = "content-view",
            IframeWidth = iframeWidth,
            IframeHeight = iframeHeight,
            FontSize = fontSizePx,
            FontFamily = fontFamily,
            LineHeight = lineHeight,
            Padding = 0,
            Columns = columns,
            ColumnGap = columnGap,
            MinColumnWidth = minColumnWidth,
            ScrollMode = EffectiveScrollMode,
            FontWeight = _styleSettings.IsBold ? "bold" : "",
            TextAlign = _styleSettings.IsJustified ? "justify" : "",
            LetterSpacing = _styleSettings.LetterSpacing ?? "",
            WordSpacing = _styleSettings.WordSpacing ?? "",
            AnnotationMode = GetPendingAnnotationModeLabel(),
            // Content fingerprint: a change of the content CSS yields a different signature.
            ContentCssHash = PaginationSignature.HashContent(ContentCss),
            ContentVersion = Book?.ContentVersion ?? "",
        };
    }

    #endregion

    #region Percentage calculations

    private double CalculateBookPercentage()
    {
        // A missing book or an empty chapter list gives 0%, which also guards the division by
        // chapter count below.
        if (Book is null || Book.Chapters.Count == 0) return 0;

        // Scroll fraction takes precedence over pages; page-based fraction is 0-based, e.g. page 3
        // of 10 gives 0.2.
        double chapterFraction = _chapterScrollFraction >= 0
            ? _chapterScrollFraction
            : _chapterTotalPages > 0
                ? (double)(_chapterPage - 1) / _chapterTotalPages
                : 0;

        if (_paginationData is not null && _paginationData.TotalPages > 0
            && _paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var range))
        {
            // With global pagination, e.g. chapter start 40, count 10 and fraction 0.5 over 200
            // pages gives 45 / 200 = 22.5%.
            return (range.StartIndex + chapterFraction * range.Count) / _paginationData.TotalPages * 100.0;
        }

        // Without a range for the chapter, each chapter weighs equally; e.g. chapter 3 of 10 at
        // fraction 0.5 gives 35%.
        return (ChapterIndex + chapterFraction) / Book.Chapters.Count * 100.0;
    }

    private double CalculateChapterPercentage()
    {
        // A non-negative scroll fraction is used directly, e.g. 0.42 gives 42%.
        if (_chapterScrollFraction >= 0)
        {
            return _chapterScrollFraction * 100;
        }

        if (_chapterTotalPages <= 0) return 0;
        // Page 1 of 10 gives 0% and the last page gives 90%, since the page-based value is
        // measured at the start of the page.
        return (double)(_chapterPage - 1) / _chapterTotalPages * 100;
    }

    private double CalculateCurrentPercentage()
    {
        // The display mode picks whether the scrubber works in book or chapter percentages.
        return _showBookPage ? CalculateBookPercentage() : CalculateChapterPercentage();
    }

    /// <summary>
    /// Computes where the right edge of the current viewport falls on the
    /// progress bar, in the currently displayed scope (book or chapter).
    /// Returns -1 when not yet computed.
    /// </summary>
    private double CalculateViewportEndPercentage()
    {
        // In chapter mode the end marker is computed in chapter percentages instead.
        if (!_showBookPage) return CalculateChapterViewportEndPct();
        if (_viewportWidthPct <= 0) return -1;

        // The end marker sits one viewport width past the scrubber value.
        double endPct = _scrubberValue + _viewportWidthPct;

        // Clamp at the end of the current chapter so the viewport end
        // does not extend into the next chapter.
        if (_paginationData is not null && _paginationData.TotalPages > 0
            && _paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var range))
        {
            double chapterEndPct = (double)(range.StartIndex + range.Count) / _paginationData.TotalPages * 100.0;
            // E.g. scrubber 24.5 plus width 1 is 25.5, clamped to the chapter end at (40 + 10) /
            // 200 = 25%.
            endPct = Math.Min(endPct, chapterEndPct);
        }

        // The result never exceeds 100%.
        return Math.Min(100, endPct);
    }

    private double CalculateChapterViewportEndPct()
    {
        if (_viewportWidthPct <= 0 || _paginationData is null) return -1;
        if (!_paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var range) || range.Count <= 0) return -1;

        // The chapter's share of the book; e.g. 10 of 200 pages is 5%.
        double chapterPct = (double)range.Count / _paginationData.TotalPages * 100.0;
        if (chapterPct <= 0) return -1;

        // The book-relative width is rescaled to the chapter; e.g. 1% of the book in a 5% chapter
        // is 20% of the chapter.
        double viewportWidthChPct = _viewportWidthPct / chapterPct * 100.0;
        double currentChapterPct = CalculateChapterPercentage();
        return Math.Min(100, currentChapterPct + viewportWidthChPct);
    }

    /// <summary>Position in the global paginated track (for status bar when content-view).</summary>
    private int CalculateGlobalPage()
    {
        // Without a range for this chapter, the chapter-local page is returned as the global page.
        if (_paginationData is null || !_paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var range))
            return _chapterPage;
        // E.g. chapter start 40 and local page 3 give global page 43.
        return range.StartIndex + _chapterPage;
    }

    private async Task TogglePageMode()
    {
        // Book-page mode needs global pagination, so the toggle does nothing until it exists.
        if (_paginationData is null) return;

        _showBookPage = !_showBookPage;
        _scrubberValue = CalculateCurrentPercentage();

        // Persist the mode choice immediately as a user setting.
        _styleSettings = _styleSettings with { ShowBookPageMode = _showBookPage };
        // The mode is saved with the other style settings through the reading style service.
        await ReadingStyleService.SaveAsync(_styleSettings, this);
    }

    private void UpdateCompletionPct()
    {
        // Completion comes from recorded read fragments measured against pagination; without
        // pagination it is 0.
        _completionPct = _paginationData is not null
            ? ReadProgress.ComputeOverallPercentage(_cfiFragments, _paginationData)
            : 0;
    }

    /// <summary>
    /// Shows or hides the progress scrubber unless it is pinned.
    /// Hiding cancels any scrubbing in progress.
    /// </summary>
    private void ToggleScrubber()
    {
        // A pinned scrubber cannot be hidden or shown by this toggle.
        if (_pinScrubber) return;

        // Showing snaps the value to the current position; hiding cancels any debounced navigation
        // and drops a pending chapter fraction.
        _showScrubber = !_showScrubber;

        if (_showScrubber)
        {
            _scrubberValue = CalculateCurrentPercentage();
        }
        else
        {
            _scrubberCts?.Cancel();
            _isScrubbing = false;
            _scrubberLabel = null;
            _pendingChapterFraction = null;
        }
    }

    /// <summary>
    /// Toggles whether the reading progress bar stays visible without auto-hiding,
    /// and persists the choice in the reading style settings.
    /// </summary>
    public async Task TogglePinScrubber()
    {
        // Pinning forces the scrubber visible at the current position; unpinning leaves it in its
        // current visibility.
        _pinScrubber = !_pinScrubber;
        if (_pinScrubber)
        {
            _showScrubber = true;
            _scrubberValue = CalculateCurrentPercentage();
        }

        // The pin choice is stored with the other style settings so it is kept as a setting.
        _styleSettings = _styleSettings with { PinProgressBar = _pinScrubber };
        await ReadingStyleService.SaveAsync(_styleSettings, this);
    }

    /// <summary>
    /// Menu "Previous Unread": shows the scrubber if hidden and lets the
    /// progress bar navigate to the previous unread range.
    /// </summary>
    public async Task OnMenuPrevUnread()
    {
        // Without a progress bar reference there is nothing to navigate with, so the menu command
        // does nothing.
        if (_progressBarRef is null) return;

        if (!_showScrubber)
        {
            // The scrubber is shown and synced before navigating, so the bar has a current value
            // to move from.
            _showScrubber = true;
            _scrubberValue = CalculateCurrentPercentage();
        }

        // The progress bar itself finds and jumps to the previous unread range.
        await _progressBarRef.NavigatePrevUnread();
    }

    /// <summary>
    /// Menu "Next Unread": shows the scrubber if hidden and lets the
    /// progress bar navigate to the next unread range.
    /// </summary>
    public async Task OnMenuNextUnread()
    {
        // Mirrors the previous-unread command, including its early return without a progress bar.
        if (_progressBarRef is null) return;

        if (!_showScrubber)
        {
            _showScrubber = true;
            _scrubberValue = CalculateCurrentPercentage();
        }

        // The progress bar itself finds and jumps to the next unread range.
        await _progressBarRef.NavigateNextUnread();
    }

    private async Task OnScrubberValueChanged(double value)
    {
        if (Book is null) return;

        _scrubberValue = value;
        // While this flag is set, frame reports stop moving the scrubber, so the dragged value
        // stays put.
        _isScrubbing = true;

        if (!_showBookPage)
        {
            // Chapter progress: update the label *before* the
            // 300ms debounce window so readers see a preview while dragging
            string? chapTitle = Book.Chapters[ChapterIndex].Title;
            // The label uses the chapter title, or "Chapter N" with a 1-based N when the title is
            // null.
            _scrubberLabel = $"{chapTitle ?? $"Chapter {ChapterIndex + 1}"} · {value:F1}%";

            // Each change cancels the previous one, so only the last value within 300 ms
            // navigates.
            _scrubberCts?.Cancel();
            _scrubberCts = new CancellationTokenSource();
            var chapCt = _scrubberCts.Token;

            try
            {
                await Task.Delay(300, chapCt);

                // Navigate within the current chapter
                double chapFraction = value / 100.0;
                if (IsVerticalScrollMode)
                {
                    await JsBridge.GotoChapterScrollFractionAsync(_frameId, chapFraction);
                }
                else if (_chapterTotalPages > 0)
                {
                    // Chapter percentage to 1-based page; e.g. 45% of 12 pages gives (int)5.4 + 1
                    // = page 6.
                    int targetPage = Math.Clamp(
                        (int)(chapFraction * _chapterTotalPages) + 1, 1, _chapterTotalPages);
                    await NavigateToChapterPageAsync(targetPage);
                }

                // This wait is not cancellable, giving the frame time to report its new position
                // before the resync.
                await Task.Delay(600, CancellationToken.None);

                if (UsesPagedChapterNavigation())
                    await SyncViewportBookmarkStateAfterPagedNavigationAsync(_chapterPage);
            }
            catch (OperationCanceledException)
            {
                // A newer drag owns the scrubber state, so this call leaves it untouched.
                return;
            }
            catch (JSException)
            {
                // Navigation may fail if another JS function was still running.
            }

            // Only the latest call clears the drag flag and snaps the scrubber to where the frame
            // actually landed.
            if (!chapCt.IsCancellationRequested)
            {
                _isScrubbing = false;
                SyncScrubberToActualPosition();
                _ = HideScrubberLabelAfterDelayAsync();
            }
            return;
        }

        // Book-level progress: map percentage to chapter + fraction

        int total = Book.Chapters.Count;
        int targetChapter;
        double chapterFraction;

        if (_paginationData is not null && _paginationData.TotalPages > 0)
        {
            // Book percentage to global page; e.g. 22.5% of 200 pages is page 45, and 100% is
            // clamped to page 199.
            int targetPage = (int)(value / 100.0 * _paginationData.TotalPages);
            targetPage = Math.Clamp(targetPage, 0, _paginationData.TotalPages - 1);

            targetChapter = 0;
            chapterFraction = 0;
            // Ranges are walked in chapter order; a page inside a range sets the chapter and
            // fraction, e.g. start 40 and count 10 put page 45 at fraction 0.5.
            foreach (var kvp in _paginationData.ChapterRanges
                .OrderBy(x => x.Key))
            {
                var range = kvp.Value;
                if (targetPage >= range.StartIndex && targetPage < range.StartIndex + range.Count)
                {
                    targetChapter = kvp.Key;
                    chapterFraction = range.Count > 0
                        ? (double)(targetPage - range.StartIndex) / range.Count
                        : 0;
                    break;
                }
                else if (targetPage >= range.StartIndex)
                {
                    // A page past this range's start but outside it keeps the latest chapter
                    // starting before it, with fraction 0, which covers gaps between ranges.
                    targetChapter = kvp.Key;
                }
            }
            // The chapter is clamped to the book's chapter count in case ranges name chapters
            // outside it.
            targetChapter = Math.Clamp(targetChapter, 0, total - 1);
        }
        else
        {
            // Without pagination, chapters weigh equally; e.g. 35% of 10 chapters is 3.5, so
            // chapter 3 at fraction 0.5.
            double targetFraction = value / 100.0 * total;
            targetChapter = Math.Clamp((int)targetFraction, 0, total - 1);
            chapterFraction = targetFraction - targetChapter;
        }

        // The label reflects the target chapter, not the one currently shown.
        string? targetTitle = Book.Chapters[targetChapter].Title;
        _scrubberLabel = $"{targetTitle ?? $"Chapter {targetChapter + 1}"} · {value:F1}%";

        _scrubberCts?.Cancel();
        _scrubberCts = new CancellationTokenSource();
        var ct = _scrubberCts.Token;

        try
        {
            await Task.Delay(300, ct);

            if (targetChapter != ChapterIndex)
            {
                // If paged navigation cannot queue the jump, the fraction is stored and applied by
                // OnPagePositionChanged once the new chapter reports its pages.
                if (!await TryQueuePagedChapterNavigationAsync(targetChapter, chapterFraction))
                {
                    _pendingChapterFraction = chapterFraction;
                    await JumpToChapterAsync(targetChapter);
                }
            }
            else if (_chapterTotalPages > 0)
            {
                if (IsVerticalScrollMode)
                {
                    // Vertical-scroll chapters still know where the requested
                    // book fraction falls inside the current chapter. Target that
                    // position, not just the scrubber-local fraction.
                    double requestedChapterFraction = chapterFraction;

                    if (_paginationData is not null
                        && _paginationData.TotalPages > 0
                        && _paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var currentRange)
                        && currentRange.Count > 0)
                    {
                        // E.g. 22.5% of 200 pages is global page 45; with chapter start 40 and
                        // count 10 that is 0.5 of the chapter, clamped to 0..1.
                        double requestedGlobalPage =
                            value / 100.0 * _paginationData.TotalPages;
                        requestedChapterFraction = Math.Clamp(
                            (requestedGlobalPage - currentRange.StartIndex) / currentRange.Count,
                            0,
                            1);
                    }

                    await JsBridge.GotoChapterScrollFractionAsync(_frameId, requestedChapterFraction);
                }
                else
                {
                    // Paged chapters map the fraction to a 1-based page the same way as in chapter
                    // mode.
                    int targetPage = Math.Clamp(
                        (int)(chapterFraction * _chapterTotalPages) + 1, 1, _chapterTotalPages);
                    await NavigateToChapterPageAsync(targetPage);
                }
            }

            // As in chapter mode, the frame gets time to report its new position before the
            // resync.
            await Task.Delay(600, CancellationToken.None);

            if (UsesPagedChapterNavigation())
                await SyncViewportBookmarkStateAfterPagedNavigationAsync(_chapterPage);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (JSException)
        {
            // Navigation may fail if another JS function was still running.
        }

        // Only the latest call finishes the drag and resyncs.
        if (!ct.IsCancellationRequested)
        {
            _isScrubbing = false;

            // Sync after chapter navigation completes: recompute position
            // from actual state and hide the label.
            SyncScrubberToActualPosition();
            _ = HideScrubberLabelAfterDelayAsync();
        }
    }

    /// <summary>
    /// Unlike OnScrubberValueChanged, a jump navigates at once with no debounce, and any debounced
    /// drag still waiting is cancelled.
    /// </summary>
    private async Task OnScrubberJumpTo(double value)
    {
        if (Book is null) return;

        _scrubberValue = value;
        _isScrubbing = true;
        _scrubberCts?.Cancel();

        if (!_showBookPage)
        {
            string? chapTitle = Book.Chapters[ChapterIndex].Title;
            _scrubberLabel = $"{chapTitle ?? $"Chapter {ChapterIndex + 1}"} · {value:F1}%";

            // Navigate within the current chapter
            try
            {
                // The same chapter-percentage mapping as the drag path, applied right away.
                double chapFraction = value / 100.0;
                if (IsVerticalScrollMode)
                {
                    await JsBridge.GotoChapterScrollFractionAsync(_frameId, chapFraction);
                }
                else if (_chapterTotalPages > 0)
                {
                    int targetPage = Math.Clamp(
                        (int)(chapFraction * _chapterTotalPages) + 1, 1, _chapterTotalPages);
                    await NavigateToChapterPageAsync(targetPage);
                }

                await Task.Delay(600, CancellationToken.None);

                if (UsesPagedChapterNavigation())
                    await SyncViewportBookmarkStateAfterPagedNavigationAsync(_chapterPage);
            }
            catch (JSException)
            {
                // Navigation may fail if another JS function was still running.
            }

            // No cancellation check is needed, since this path never waits on a cancellable delay.
            _isScrubbing = false;
            SyncScrubberToActualPosition();
            _ = HideScrubberLabelAfterDelayAsync();
            return;
        }

        int total = Book.Chapters.Count;
        int targetChapter;
        double chapterFraction;

        if (_paginationData is not null && _paginationData.TotalPages > 0)
        {
            // Book percentage maps to a chapter and fraction exactly as in OnScrubberValueChanged.
            int targetPage = (int)(value / 100.0 * _paginationData.TotalPages);
            targetPage = Math.Clamp(targetPage, 0, _paginationData.TotalPages - 1);

            targetChapter = 0;
            chapterFraction = 0;
            foreach (var kvp in _paginationData.ChapterRanges
                .OrderBy(x => x.Key))
            {
                var range = kvp.Value;
                if (targetPage >= range.StartIndex && targetPage < range.StartIndex + range.Count)
                {
                    targetChapter = kvp.Key;
                    chapterFraction = range.Count > 0
                        ? (double)(targetPage - range.StartIndex) / range.Count
                        : 0;
                    break;
                }
                else if (targetPage >= range.StartIndex)
                {
                    targetChapter = kvp.Key;
                }
            }
            targetChapter = Math.Clamp(targetChapter, 0, total - 1);
        }
        else
        {
            double targetFraction = value / 100.0 * total;
            targetChapter = Math.Clamp((int)targetFraction, 0, total - 1);
            chapterFraction = targetFraction - targetChapter;
        }

        string? targetTitle = Book.Chapters[targetChapter].Title;
        _scrubberLabel = $"{targetTitle ?? $"Chapter {targetChapter + 1}"} · {value:F1}%";

        {
            try
            {
                if (targetChapter != ChapterIndex)
                {
                    // A cross-chapter jump falls back to a pending fraction and a chapter jump, as
                    // in the drag path.
                    if (!await TryQueuePagedChapterNavigationAsync(targetChapter, chapterFraction))
                    {
                        _pendingChapterFraction = chapterFraction;
                        await JumpToChapterAsync(targetChapter);
                    }
                }
                else if (_chapterTotalPages > 0)
                {
                    if (IsVerticalScrollMode)
                    {
                        // Vertical-scroll chapters still know where the requested
                        // book fraction falls inside the current chapter. Target that
                        // position, not just the scrubber-local fraction.
                        double requestedChapterFraction = chapterFraction;

                        if (_paginationData is not null
                            && _paginationData.TotalPages > 0
                            && _paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var currentRange)
                            && currentRange.Count > 0)
                        {
                            // Vertical-scroll chapters target the book position inside the current
                            // chapter, clamped to 0..1.
                            double requestedGlobalPage =
                                value / 100.0 * _paginationData.TotalPages;
                            requestedChapterFraction = Math.Clamp(
                                (requestedGlobalPage - currentRange.StartIndex) / currentRange.Count,
                                0,
                                1);
                        }

                        await JsBridge.GotoChapterScrollFractionAsync(_frameId, requestedChapterFraction);
                    }
                    else
                    {
                        int targetPage = Math.Clamp(
                            (int)(chapterFraction * _chapterTotalPages) + 1, 1, _chapterTotalPages);
                        await NavigateToChapterPageAsync(targetPage);
                    }
                }

                await Task.Delay(600, CancellationToken.None);

                if (UsesPagedChapterNavigation())
                    await SyncViewportBookmarkStateAfterPagedNavigationAsync(_chapterPage);
            }
            catch (JSException)
            {
                // Navigation may fail if another JS function was still running.
            }

            // The jump ends by clearing the drag flag and snapping the scrubber to the actual
            // position.
            _isScrubbing = false;

            SyncScrubberToActualPosition();
            _ = HideScrubberLabelAfterDelayAsync();
        }
    }

    /// <summary>
    /// Recomputes the scrubber position and label from the actual current
    /// state (chapter, page) after navigation or correction completes.
    /// Replaces the drag preview with the actual values.
    /// </summary>
    private void SyncScrubberToActualPosition()
    {
        // The value is recomputed from actual state, replacing any dragged or jumped-to value.
        _scrubberValue = CalculateCurrentPercentage();
        // The label is rebuilt only when ChapterIndex is within the book's chapters.
        if (Book is not null && ChapterIndex >= 0 && ChapterIndex < Book.Chapters.Count)
        {
            string? chapTitle = Book.Chapters[ChapterIndex].Title;
            _scrubberLabel = $"{chapTitle ?? $"Chapter {ChapterIndex + 1}"} · {_scrubberValue:F1}%";
        }
        // The render is requested through InvokeAsync; an InvalidOperationException thrown by the
        // call is swallowed.
        try { InvokeAsync(StateHasChanged); } catch (InvalidOperationException) { }
    }

    private async Task HideScrubberLabelAfterDelayAsync()
    {
        // Each call restarts the 2-second timer, so the label stays while navigations keep
        // following each other.
        _scrubberLabelCts?.Cancel();
        _scrubberLabelCts = new CancellationTokenSource();
        var ct = _scrubberLabelCts.Token;

        try
        {
            await Task.Delay(2000, ct);
            // The label is kept if a new drag started during the wait.
            if (!ct.IsCancellationRequested && !_isScrubbing)
            {
                _scrubberLabel = null;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
    }
    [JSInvokable]
    public async Task OnGlobalThemeChanged()
    {
        // Only the "auto" theme follows global theme changes, and only after styles were first
        // applied.
        if (_stylesApplied && _styleSettings.Theme == "auto")
        {
            await ApplyAllStylesAsync();
            StateHasChanged();
        }
    }

    private async Task StartThemeWatchAsync()
    {
        // The watch is started once; repeated calls return early.
        if (_themeWatchActive)
            return;

        // The .NET object reference is created once and reused for the theme watch callbacks.
        _pageRef ??= DotNetObjectReference.Create(this);
        await JsBridge.StartThemeWatchAsync(_pageRef);
        // The flag is set only after the JS call succeeds, so a failed start can be retried.
        _themeWatchActive = true;
    }

    #endregion
}
