/*
 * Shows a book chapter inside an iframe driven through a JS bridge, restores the saved reading
 * position, tracks read-progress fragments and offers page and chapter navigation to a host.
 * OnParametersSetAsync resets all per-load state and sets _pendingLoad when the book or starting
 * chapter changes. OnAfterRenderAsync then registers the .NET reference with the bridge, applies
 * styles once per load and runs LoadBookAsync. LoadBookAsync fetches the book and chapter HTML,
 * writes the iframe document, restores the CFI or page, loads bookmarks, starts pagination and
 * flags a deferred position save for the next render.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NextUI.Core;
using NxReader.Core;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace NxReader.Blazor.Components;

public partial class NxReaderView : ComponentBase, IDisposable
{
    private const string EasyReadAssetVersion = "20260321_4";

    /// <summary>
    /// Filled by the renderer through dependency injection before OnInitialized runs; the default!
    /// initializers only silence nullable warnings.
    /// </summary>
    [Inject] private IBookContentProvider ContentProvider { get; set; } = default!;
    [Inject] private IReadingPositionStore PositionStore { get; set; } = default!;
    [Inject] private IBookmarkStore BookmarkStore { get; set; } = default!;
    [Inject] private IReadProgressService ReadProgress { get; set; } = default!;
    [Inject] private IReadingStyleService ReadingStyleService { get; set; } = default!;
    [Inject] private IFontService FontService { get; set; } = default!;
    [Inject] private NxReader.Blazor.Services.IReaderSidebarState SidebarState { get; set; } = default!;
    [Inject] private NxReader.Blazor.Services.IReaderThemeOverride ReaderThemeOverride { get; set; } = default!;
    [Inject] private NxReaderOptions Options { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NxReader.Blazor.Services.IReaderJsBridge JsBridge { get; set; } = default!;
    [Inject] private IThemeState ThemeState { get; set; } = default!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;

    /// <summary>
    /// A change to this value or to BookId starts a full reload in OnParametersSetAsync, unless it
    /// only confirms a pending sidebar jump for the same book.
    /// </summary>
    [Parameter] public int InitialChapter { get; set; } = 0;
    [Parameter] public EventCallback OnRequestClose { get; set; }
    [Parameter] public EventCallback<int> OnChapterChanged { get; set; }
    [Parameter] public RenderFragment? HeaderExtra { get; set; }
    [Inject] private INextUILocalizer Localizer { get; set; } = default!;

    [Parameter] public IReaderEasyReadPlugin? EasyReadPlugin { get; set; }
    [Parameter] public Func<ReaderTranslateWordsRequest, Task<string?>>? TranslateWordsHandler { get; set; }
    /// <summary>
    /// Passed through ReaderModeState.GetReadingMode; a result of 3 hides content while resetting
    /// and makes LoadBookAsync call RebuildParallelContentAsync once the position is restored.
    /// </summary>
    [Parameter] public int PendingEasyReadMode { get; set; }
    /// <summary>
    /// Switches ReaderPageCssClass to the header-less variant and makes every LoadBookAsync end by
    /// raising OnNavBarContentChanged.
    /// </summary>
    [Parameter] public bool UseNavBarSlots { get; set; }
    [Parameter] public EventCallback OnNavBarContentChanged { get; set; }
    [Parameter] public EventCallback<bool> OnBookmarkStateChanged { get; set; }
    [Parameter] public EventCallback OnViewportChanged { get; set; }
    /// <summary>Fires once after the reader content is loaded and rendered.</summary>
    [Parameter] public EventCallback OnReaderContentReady { get; set; }
    /// <summary>When true, enterprise default actions (TOC drawer, bookmark list, personalize drawer) are not rendered; the host provides its own UI.</summary>
    [Parameter] public bool SuppressDefaultActions { get; set; }
    /// <summary>Optional CSS injected into the content iframe — nxreader.css (from Core) plus enterprise overrides.</summary>
    [Parameter] public string? ContentCss { get; set; }
    /// <summary>Base URL for enterprise CSS files (e.g. "/content/nxreader/css/nxreader.css"). nxreader-content.css is derived by replacing the filename.</summary>
    [Parameter] public string? ContentBaseUrl { get; set; }

    public string NavBarTitle => TitleText;
    public bool IsScrubberPinned => _pinScrubber;
    /// <summary>
    /// Both report false until the progress bar component reference has been captured.
    /// </summary>
    public bool CanNavigatePrevUnread => _progressBarRef?.CanPrevUnread() == true;
    public bool CanNavigateNextUnread => _progressBarRef?.CanNextUnread() == true;

    /// <summary>
    /// Clears read fragments according to mode; an unrecognised mode such as "none" clears nothing
    /// but still recomputes completion, restarts the dwell window and saves the fragments.
    /// </summary>
    public async Task ClearReadingProgressAsync(string mode)
    {
        switch (mode)
        {
            case "all":
                _cfiFragments.ClearAll();
                break;
            case "chapter":
                // Skipped when pagination is missing or has no range for the current chapter.
                if (_paginationData?.ChapterRanges.TryGetValue(ChapterIndex, out var chapterRange) == true)
                {
                    // A chapter starting at page index 0 that spans at least every page is the
                    // whole book, so everything is cleared; for example StartIndex 0, Count 12,
                    // TotalPages 12.
                    if (chapterRange.StartIndex == 0 && chapterRange.Count >= _paginationData.TotalPages)
                    {
                        _cfiFragments.ClearAll();
                    }
                    else if (chapterRange.StartIndex < _paginationData.AllCfis.Count &&
                             chapterRange.StartIndex + chapterRange.Count - 1 < _paginationData.AllCfis.Count)
                    {
                        // The range covers CFIs StartIndex through StartIndex + Count - 1; for
                        // StartIndex 10 and Count 5 that is indexes 10 to 14, so AllCfis needs at
                        // least 15 entries or nothing is cleared.
                        var startCfi = _paginationData.AllCfis[chapterRange.StartIndex];
                        var endCfi = _paginationData.AllCfis[Math.Min(chapterRange.StartIndex + chapterRange.Count - 1, _paginationData.AllCfis.Count - 1)];
                        _cfiFragments.ClearRange(startCfi, endCfi);
                    }
                }

                break;
            case "before":
                // Both "before" and "after" use the viewport start CFI as the split point and do
                // nothing until a viewport position has been reported.
                if (_viewportStartCfi is not null)
                {
                    _cfiFragments.ClearBefore(_viewportStartCfi);
                }

                break;
            case "after":
                if (_viewportStartCfi is not null)
                {
                    _cfiFragments.ClearAfter(_viewportStartCfi);
                }

                break;
            // "none" — no-op
        }

        // After clearing, the dwell window restarts now with no CFIs, and the fragments are
        // persisted before the re-render.
        UpdateCompletionPct();
        _dwellStartCfi = null;
        _dwellEndCfi = null;
        _dwellStartTime = DateTime.UtcNow;
        await ReadProgress.SaveFragmentsAsync(BookId, _cfiFragments);
        // InvokeAsync dispatches StateHasChanged to the renderer's synchronization context, since
        // a host may call this method from outside it.
        await InvokeAsync(StateHasChanged);
    }

    public bool HasReadAloud => ReadAloudPlugin is not null;
    public bool IsReadAloudPlaying => ReadAloudPlugin?.IsPlaying == true;
    public bool IsReadAloudPaused => ReadAloudPlugin?.IsPaused == true;

    public RenderFragment? NavBarActionsContent { get; private set; }

    private BookInfo? Book { get; set; }
    private string? StatusMessage { get; set; }
    private string? HtmlContent { get; set; }
    private int ChapterIndex { get; set; }
    public bool HasPrevChapter => CanPrev;
    public bool HasNextChapter => CanNext;
    public bool IsBookLoaded => !_isLoading && Book is not null;
    private ReaderPanel ActivePanel { get; set; } = ReaderPanel.None;

    private string ReaderPageCssClass =>
        UseNavBarSlots
            ? "reader-page reader-page--no-header"
            : "reader-page";

    private bool CanPrev => Book is not null && ChapterIndex > 0;
    /// <summary>
    /// With 5 chapters CanNext is true for indexes 0 through 3 and CanPrev for 1 through 4; both
    /// are false while no book is loaded.
    /// </summary>
    private bool CanNext => Book is not null && ChapterIndex < Book.Chapters.Count - 1;

    private bool _isCurrentPageBookmarked;
    public bool IsCurrentPageBookmarked => _isCurrentPageBookmarked;
    private DotNetObjectReference<NxReaderView>? _pageRef;
    private bool _isLoading;
    private bool _contentHidden;
    private bool _pendingLoad;
    private string? _transitionDir;
    private bool _transitionFading;
    private bool _transitionWaitForLastPage;
    private string? _loadedBookId;
    private string? _retainedSidebarBookId;
    private int? _pendingSidebarTarget;
    private bool _skipCfi; // Clear saved CFI when jumping to bookmark
    private bool _firstPositionReceived;  // Avoid saving chapter 0 before restore completes
    private bool _hasCfiOnLoad;  // True if we loaded a saved CFI (restore needed)
    private bool _needsPositionUpdate;  // Trigger deferred position update
    private int _pendingChapterIndex;  // ChapterIndex at time of load
    // ── Chapter jump debounce ──
    private CancellationTokenSource? _chapterJumpCts;
    // ── LoadBook cancellation ──
    private CancellationTokenSource? _loadBookCts;
    /// <summary>
    /// Read and cleared at the start of LoadBookAsync; when it was set, that load does not raise
    /// OnChapterChanged.
    /// </summary>
    private bool _jumpTriggeredLoad;
    private PendingBookmarkNavigation? _pendingBookmarkNavigation;
    private PendingPagedNavigation? _pendingPagedNavigation;
    private CancellationTokenSource? _statusMessageCts;
    private ReaderNavigationNotice? _navigationNotice;
    private ReaderNavigationNotice? _navigationNoticeRequest;
    private DateTimeOffset? _navigationNoticeShownAt;
    private int _navigationNoticeVersion;
    private bool _pendingBookmarkNavigationInFlight;

    // ── Load generation: prevents JSInterop callbacks from stale DOM ──
    private int _loadGeneration;

    private bool _showScrubber;
    private bool _pinScrubber;
    private ReadProgressBar? _progressBarRef;
    private double _scrubberValue;
    private string? _scrubberLabel;
    private bool _isScrubbing;
    private CancellationTokenSource? _scrubberCts;
    private CancellationTokenSource? _scrubberLabelCts;
    private double? _pendingChapterFraction;
    /// <summary>
    /// Set by LoadBookAsync to the CFI it restored from; cleared when the chapter opens at its end
    /// instead.
    /// </summary>
    private string? _pendingRestoreCfiAfterPagination;
    /// <summary>
    /// Holds the saved page only when it was greater than zero and belonged to the loaded chapter.
    /// </summary>
    private int? _pendingRestorePageAfterPagination;
    private bool _pendingRestorePageNavigationInFlight;
    private IDisposable? _jumpToChapterSubscription;
    private IDisposable? _jumpToBookmarkSubscription;
    private IDisposable? _deleteBookmarkSubscription;
    private string? _sidebarSubscriptionBookId;

    // Pagination data
    private PaginationData? _paginationData;
    private string? _paginationSignatureHash;
    private string? _paginationSignatureJson;
    private CancellationTokenSource? _fragmentSaveCts;

    private bool _showBookPage;
    private double _completionPct;
    private bool _backgroundPaginationStarted;

    // ── Long dwell (paused on line) ──
    private string? _dwellStartCfi;
    private string? _dwellEndCfi;
    private DateTime _dwellStartTime;
    private const int AvgCharsPerBlock = 80;

    // ── Viewport CFI tracking ──
    private string? _viewportStartCfi;
    private string? _viewportEndCfi;
    private double _viewportWidthPct;
    private List<BookmarkEntry>? _viewportBookmarks;
    private bool _bookmarkStateNotified;
    private bool _bookmarkMutationInFlight;
    private bool _viewportCfiInitialized;

    // ── Styles & Font ──
    private bool _stylesApplied;
    private bool _isFontListVisible;
    private bool _themeWatchActive;

    // ── Read Aloud ──
    private bool _readAloudActive;

    // Plugins
    private IReaderReadAloudPlugin? ReadAloudPlugin { get; set; }
    private IReaderAnnotationPlugin? AnnotationPlugin { get; set; }
    private IReaderDictionaryPlugin? DictionaryPlugin { get; set; }
    private IReaderWordbookPlugin? WordbookPlugin { get; set; }
    private IReaderWordLearningPlugin? WordLearningPlugin { get; set; }
    private string L(string key) => Localizer[key];

    private List<KeyValuePair<string, string>> CurrentFontFamilies => FontService.GetFontFamilyList(BookLanguage);
    private string? CurrentFontKey => _styleSettings.GetFontFamilyKey(BookLanguage);
    private string CurrentFontCss => FontService.GetFontFamilyCss(BookLanguage, CurrentFontKey) ?? "inherit";
    /// <summary>
    /// A book titled "A" by "B" gives "A · B"; a blank author gives just "A"; no book gives the
    /// localized default title.
    /// </summary>
    private string TitleText => Book is null ? L("Reader.Title") : $"{Book.Title}{(string.IsNullOrWhiteSpace(Book.Author) ? "" : " · " + Book.Author)}";
    private string? BookLanguage => Book?.Language;
    private async Task HandleHeaderReadAloudToggle(bool active) => await ToggleReadAloud();

    /// <summary>
    /// Event handlers are attached here once; the plugins are optional because GetService returns
    /// null for unregistered services, and ChapterIndex starts from the InitialChapter parameter.
    /// </summary>
    protected override void OnInitialized()
    {
        ThemeState.Changed += OnThemeChanged;
        ReadAloudPlugin = ServiceProvider.GetService<IReaderReadAloudPlugin>();
        AnnotationPlugin = ServiceProvider.GetService<IReaderAnnotationPlugin>();
        DictionaryPlugin = ServiceProvider.GetService<IReaderDictionaryPlugin>();
        WordbookPlugin = ServiceProvider.GetService<IReaderWordbookPlugin>();
        WordLearningPlugin = ServiceProvider.GetService<IReaderWordLearningPlugin>();
        ChapterIndex = InitialChapter;

        ReadingStyleService.SettingsChanged += HandleStyleSettingsChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Subscriptions and sidebar retention run on every parameter set, before the reload guard,
        // so they follow BookId even when no reload happens.
        EnsureSidebarSubscriptions();
        EnsureSidebarBookRetained();

        // Guard: only reload when BookId or InitialChapter actually changed.
        if (BookId == _loadedBookId && InitialChapter == _loadedChapterIndex)
        {
            return;
        }

        // For the same book with a sidebar jump in flight, the new InitialChapter only syncs the
        // indices without reloading; the pending target clears once the host echoes it, e.g.
        // target 4 and InitialChapter 4, but stays for InitialChapter 3.
        if (BookId == _loadedBookId && _pendingSidebarTarget.HasValue)
        {
            _loadedChapterIndex = InitialChapter;
            ChapterIndex = InitialChapter;

            if (InitialChapter == _pendingSidebarTarget.Value)
                _pendingSidebarTarget = null;

            return;
        }

        // Read aloud is stopped before the content it reads is discarded.
        var plugin = ReadAloudPlugin;
        if (plugin is not null && (plugin.IsPlaying || plugin.IsPaused))
            await StopReadAloud();

        _loadedBookId = BookId;
        _loadedChapterIndex = InitialChapter;
        ChapterIndex = InitialChapter;
        _stylesApplied = false;
        _isLoading = true;
        // Bumped on each reset so every load has its own generation number.
        _loadGeneration++;
        _contentHidden = ReaderModeState.GetReadingMode(PendingEasyReadMode) == 3;
        _firstPositionReceived = false;
        Book = null;
        HtmlContent = null;
        _contentViewSrcdoc = "";
        StatusMessage = null;
        // The load itself is deferred to OnAfterRenderAsync so it runs after the reset state has
        // rendered.
        _pendingLoad = true;
        _currentChapterPaginationGeneration = -1;
        _pendingRestoreCfiAfterPagination = null;
        _pendingRestorePageAfterPagination = null;
        _pendingRestorePageNavigationInFlight = false;
        _isCurrentPageBookmarked = false;
        _viewportStartCfi = null;
        _viewportEndCfi = null;
        _viewportBookmarks = null;
        _viewportCfiInitialized = false;
        _bookmarkStateNotified = false;
        // Viewport and bookmark state is cleared so the indicator starts unbookmarked until the
        // new chapter reports a position.
        _previousViewportCfis = [];

        // Not awaited, so parameter setting does not wait on the host's handler.
        _ = OnBookmarkStateChanged.InvokeAsync(false);
    }

    /// <summary>
    /// Keeps one set of sidebar subscriptions per book id, compared ordinally; blank ids are
    /// ignored and switching books disposes the old subscriptions before subscribing again.
    /// </summary>
    private void EnsureSidebarSubscriptions()
    {
        if (string.IsNullOrWhiteSpace(BookId) || string.Equals(_sidebarSubscriptionBookId, BookId, StringComparison.Ordinal))
            return;

        _jumpToChapterSubscription?.Dispose();
        _jumpToBookmarkSubscription?.Dispose();
        _deleteBookmarkSubscription?.Dispose();
        _jumpToChapterSubscription = SidebarState.SubscribeJumpToChapter(BookId, HandleSidebarJumpToChapter);
        _jumpToBookmarkSubscription = SidebarState.SubscribeJumpToBookmark(BookId, HandleSidebarJumpToBookmark);
        _deleteBookmarkSubscription = SidebarState.SubscribeDeleteBookmark(BookId, HandleSidebarDeleteBookmark);
        _sidebarSubscriptionBookId = BookId;
    }

    /// <summary>
    /// Runs after every render: the bridge registration repeats each time, but style setup runs
    /// once per load because OnParametersSetAsync resets _stylesApplied.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        _pageRef ??= DotNetObjectReference.Create(this);

        try
        {
            await JsBridge.SetDotNetBridgeAsync(_frameId, _pageRef);
            if (!_stylesApplied)
            {
                _styleSettings = await ReadingStyleService.LoadAsync();
                await SyncReaderThemeOverrideAsync();
                // Re-renders with the loaded settings and theme override before the styles are
                // pushed to the frame.
                StateHasChanged();
                await ApplyStylesBatchAsync();
                _stylesApplied = true;
                _pinScrubber = _styleSettings.PinProgressBar;
                _showBookPage = _styleSettings.ShowBookPageMode;
                // A pinned scrubber is shown at once with the current percentage instead of
                // waiting for interaction.
                if (_pinScrubber)
                {
                    _showScrubber = true;
                    _scrubberValue = CalculateCurrentPercentage();
                }

                // Only the "auto" theme needs the theme watch.
                if (_styleSettings.Theme == "auto")
                    await StartThemeWatchAsync();

                _pageRef ??= DotNetObjectReference.Create(this);
                // The position watch starts only after styles have been applied.
                await JsBridge.StartPositionWatchAsync(_frameId, _pageRef);
            }
        }
        catch (TaskCanceledException)
        {
        }
        catch (JSDisconnectedException)
        {
        }
        catch (Exception ex)
        {
            // Cancellations and a disconnected JS runtime are ignored; any other failure is shown
            // as a status message and the pending load still runs.
            StatusMessage = string.Format(L("Reader.BridgeSetupFailed"), ex.Message);
        }

        // The pending load runs after bridge setup, and the method returns so the deferred
        // position update waits for a later render.
        if (_pendingLoad)
        {
            _pendingLoad = false;
            await LoadBookAsync();
            return;
        }

        // Set by LoadBookAsync; the StateHasChanged in its finally block schedules the render that
        // handles it.
        if (_needsPositionUpdate)
        {
            _needsPositionUpdate = false;
            var savedPosition = await PositionStore.GetAsync(BookId);
            // The saved page is kept only when the saved chapter matches the loaded one: saved
            // chapter 2 page 7 with loaded chapter 2 keeps 7, with loaded chapter 3 gives null.
            int? pageNumber = savedPosition?.ChapterIndex == _pendingChapterIndex ? savedPosition!.PageNumber : null;
            await PositionStore.SetAsync(BookId, CreateReadingPosition(_pendingChapterIndex, savedPosition?.Cfi, pageNumber));
            var bookmarks = await BookmarkStore.ListAsync(BookId);
            Bookmarks = bookmarks.ToList();
            SidebarState.SetBookmarks(BookId, Bookmarks);
            // Not awaited so the render continues while the indicator updates.
            _ = UpdateBookmarkIndicatorAsync();
            StateHasChanged();
        }
    }

    private async Task LoadBookAsync()
    {
        // -- Cancel any previous LoadBook to prevent concurrent execution -----
        _loadBookCts?.Cancel();
        _loadBookCts?.Dispose();
        // The previous load is cancelled and disposed before a new source is created; the token is
        // checked after later awaits so an older load stops once a newer one starts.
        _loadBookCts = new CancellationTokenSource();
        var loadCt = _loadBookCts.Token;

        // Captured and cleared at once so the flag applies to this load only.
        var skipChapterNotify = _jumpTriggeredLoad;
        _jumpTriggeredLoad = false;
        try
        {
            Book = await ContentProvider.GetBookAsync(BookId);
            // A missing or empty book stops the load with a status message; the finally block
            // still runs, passing that book to the sidebar and reloading fragments.
            if (Book is null || Book.Chapters.Count == 0)
            {
                StatusMessage = L("Reader.BookNotAvailable");
                _isLoading = false;
                StateHasChanged();
                return;
            }

            // Clamps a stale index into range: with 10 chapters, 12 becomes 9 and -1 becomes 0.
            var idx = Math.Clamp(ChapterIndex, 0, Book.Chapters.Count - 1);
            if (idx != ChapterIndex)
                ChapterIndex = idx;

            // Load saved CFI - try to restore exact scroll position
            string? cfi = null;
            ReadingPosition? savedPosition = null;
            int savedPageNumber = 0;
            // The CFI is taken from the saved position whatever chapter it names, while the page
            // number is used only for a matching chapter, with negative values raised to 0.
            if (!_skipCfi)
            {
                savedPosition = await PositionStore.GetAsync(BookId);
                cfi = savedPosition?.Cfi;
                if (savedPosition?.ChapterIndex == ChapterIndex)
                {
                    savedPageNumber = Math.Max(0, savedPosition.PageNumber ?? 0);
                }
            }

            if (string.IsNullOrWhiteSpace(cfi) && ChapterIndex > 0)
            {
                // Fallback: chapter start (ChapterIndex > 0).
                var spineStep = (ChapterIndex + 1) * 2;
                // Falls back to the chapter start and saves it with page 1; chapter 3 gives spine
                // step 8 and "epubcfi(/6/8!/4/1:0)", while chapter 0 gets no fallback and keeps
                // _hasCfiOnLoad false.
                cfi = $"epubcfi(/6/{spineStep}!/4/1:0)";
                await PositionStore.SetAsync(BookId, CreateReadingPosition(ChapterIndex, cfi, 1));
            }
            _hasCfiOnLoad = !string.IsNullOrWhiteSpace(cfi);
            _skipCfi = false;
            // Keeps the CFI so pagination can restore it later.
            _pendingRestoreCfiAfterPagination = cfi;
            // Carry the saved page along as a fallback when the CFI cannot be restored precisely.
            _pendingRestorePageAfterPagination = savedPageNumber > 0 ? savedPageNumber : null;

            HtmlContent = await ContentProvider.GetChapterHtmlAsync(BookId, ChapterIndex);
            if (string.IsNullOrWhiteSpace(HtmlContent))
            {
                // An empty chapter only sets a message; the load continues with an empty document.
                StatusMessage = L("Reader.ContentUnavailableForFormat");
            }

            // If jumpToLastPage is pending, load chapter content at end (no saved CFI yet)
            var scrollToEnd = _pendingChapterFraction is >= 0.99;
            if (scrollToEnd) { _pendingChapterFraction = null; _pendingRestoreCfiAfterPagination = null; }

            _transitionWaitForLastPage = scrollToEnd;
            // No CFI is embedded when opening at the end, so the end position wins.
            _contentViewSrcdoc =
                BuildContentViewSrcdoc(HtmlContent ?? "", scrollToEnd ? null : cfi, scrollToEnd);
            _contentHidden = false; // render chapter into iframe, then fade in

            // If no pagination cached (first load), create minimal chapter-only pagination
            if (_paginationData is null)
            {
                // Placeholder pagination with one page per chapter, used only when nothing is
                // cached: 3 chapters give entries keyed 0 to 2, each with one "inline-N" CFI,
                // flagged as all paginated.
                var chapterCount = Book?.Chapters.Count ?? 1;
                var entries = string.Join(",", Enumerable.Range(0, chapterCount).Select(ci =>
                    $"{{\"key\":{ci},\"value\":[{{\"cfi\":\"inline-{ci}\"}}]}}"));
                _paginationData = PaginationData.FromJson("{\"allPaginated\":true,\"data\":[" + entries + "]}");
                _chapterPage = 1;
                _chapterTotalPages = 1;
            }

            // The loading state clears here so the overlay renders before the frame document is
            // written.
            _isLoading = false;
            StateHasChanged();

            // Let Blazor render the loading overlay before iframe content parses.
            await Task.Yield();
            // A newer load may have started during the yield; this one then stops without touching
            // the frame.
            if (loadCt.IsCancellationRequested)
                return;

            // Native host swaps srcdoc and fades in after paint + settle.
            if (!await JsBridge.WriteContentViewDocumentAsync(_frameId, _contentViewSrcdoc))
                return;

            if (loadCt.IsCancellationRequested) return;

            // A false result from writing the document above ends the load quietly; otherwise this
            // waits for the frame to signal readiness.
            await JsBridge.WaitForContentViewReadyAsync(_frameId);

            // Wait for iframe layout to be measurable (renderTo can report 0×0 briefly).
            for (int i = 0; i < 20; i++)
            {
                // Polls up to 20 times with 50 ms delays, about one second at most, stopping once
                // width and height are both positive; if never measurable the load continues
                // anyway.
                if (loadCt.IsCancellationRequested) return;
                var iframeSize = await JsBridge.GetReaderIframeSizeAsync(_frameId);
                if (iframeSize is not null && iframeSize.Length >= 2 && iframeSize[0] > 0 && iframeSize[1] > 0)
                    break;
                await Task.Delay(50);
            }

            // Styles are applied again now that the new document is written and the frame has a
            // size.
            await ApplyStylesBatchAsync();

            // Restore the saved position before pagination runs.
            if (!scrollToEnd && (!string.IsNullOrWhiteSpace(cfi) || savedPageNumber > 0))
            {
                try
                {
                    // Restore order: with paged navigation the saved page wins, then a precise
                    // page computed from the CFI, then an estimated page; the CFI itself is
                    // restored only if no page was used. Any exception leaves the chapter at its
                    // default position.
                    await WaitForContentLayoutStableAsync();
                    var restoredViaPage = false;

                    if (UsesPagedChapterNavigation())
                    {
                        var preciseTargetPage = savedPageNumber;
                        if (preciseTargetPage <= 0 && !string.IsNullOrWhiteSpace(cfi))
                        {
                            preciseTargetPage = await TryGetPreciseBookmarkTargetPageAsync(cfi);
                            if (preciseTargetPage <= 0 && TryGetBookmarkTargetPage(cfi, out var fallbackTargetPage))
                                preciseTargetPage = fallbackTargetPage;
                        }

                        if (preciseTargetPage > 0)
                        {
                            await NavigateToChapterPageAsync(preciseTargetPage);
                            restoredViaPage = true;
                        }
                    }

                    if (!restoredViaPage && !string.IsNullOrWhiteSpace(cfi))
                    {
                        await JsBridge.RestoreCfiAsync(_frameId, cfi);
                        await WaitForContentLayoutStableAsync();
                    }
                }
                catch
                {
                    // Restore is best-effort.
                }
            }

            // Checked before the final steps so a superseded load does not publish bookmarks or
            // chapter changes.
            if (loadCt.IsCancellationRequested) return;

            // Chapter content is ready for immediate reading; restore/reposition completed.
            if (ReaderModeState.GetReadingMode(PendingEasyReadMode) == 3)
                await JsBridge.RebuildParallelContentAsync(_frameId);

            // Keep this in sync with the generation that started the current chapter load.
            // Position callbacks emitted before restore completes must not overwrite it.
            _positionLoadGeneration = _loadGeneration;
            // Bookmark snippets are repaired before the list is handed to the sidebar.
            var bookmarks = await BookmarkStore.ListAsync(BookId);
            Bookmarks = bookmarks.ToList();
            await EnsureCurrentChapterBookmarkSnippetsRepairedAsync();
            SidebarState.SetBookmarks(BookId, Bookmarks);
            if (!skipChapterNotify)
            {
                await OnChapterChanged.InvokeAsync(ChapterIndex);
            }

            // Render pagination asynchronously.
            _ = GenerateContentViewPaginationAsync();

            // Trigger deferred position update once renderer has been ready
            _pendingChapterIndex = idx;
            _needsPositionUpdate = true;
        }
        catch (FileNotFoundException fnfEx)
        {
            // The missing file name, or an empty string, fills the localized message; other
            // exceptions propagate after the finally block runs.
            var fileHint = fnfEx.FileName ?? string.Empty;
            StatusMessage = string.Format(L("Reader.BookFileNotFound"), fileHint);
            return;
        }
        finally
        {
            // Runs on success, early returns, cancellation and failure alike, so the sidebar, nav
            // bar and completion percentage always reflect the latest attempt.
            _isLoading = false;
            SidebarState.SetBook(BookId, Book, ChapterIndex);
            StateHasChanged();
            if (UseNavBarSlots)
                await OnNavBarContentChanged.InvokeAsync();
            _cfiFragments = await ReadProgress.GetFragmentsAsync(BookId);
            UpdateCompletionPct();
        }
    }

    /// <summary>Called by host app to go to previous chapter (scroll to end).</summary>
    public async Task PrevChapterAsync()
    {
        if (!CanPrev) return;
        // A fraction of 1 meets the 0.99 threshold in LoadBookAsync, so the previous chapter opens
        // at its end.
        _pendingChapterFraction = 1; // go to end of previous chapter
        await NavigateToChapterAsync(ChapterIndex - 1);
    }

    /// <summary>Called by host app navbar for previous-page navigation.</summary>
    public async Task GotoPrevPageAsync()
    {
        // From page 3 this goes to page 2; from page 1 it opens the previous chapter at its last
        // page.
        if (_chapterPage > 1)
            await NavigateToChapterPageAsync(_chapterPage - 1);
        else
            await PrevChapterAsync();
    }

    /// <summary>Called by host app navbar for next-page navigation.</summary>
    public async Task GotoNextPageAsync()
    {
        // From page 5 of 5 this opens the next chapter; otherwise it advances one page.
        if (_chapterPage < _chapterTotalPages)
            await NavigateToChapterPageAsync(_chapterPage + 1);
        else
            await NextChapterAsync();
    }

    /// <summary>Called by host app navbar to go to the first page of the current chapter.</summary>
    public async Task GotoFirstPageAsync()
    {
        // Does nothing when already on the first page; the last-page method below likewise does
        // nothing on the last page.
        if (_chapterPage > 1)
            await NavigateToChapterPageAsync(1);
    }

    /// <summary>Called by host app navbar to go to the last page of the current chapter.</summary>
    public async Task GotoLastPageAsync()
    {
        if (_chapterPage < _chapterTotalPages)
            await NavigateToChapterPageAsync(_chapterTotalPages);
    }

    /// <summary>Current chapter page (1-based).</summary>
    public int ChapterPage => _chapterPage;

    /// <summary>Total pages in current chapter loaded in the iframe.</summary>
    public int ChapterTotalPages => _chapterTotalPages;

    /// <summary>Called by host app to go to next chapter (scroll to top).</summary>
    public async Task NextChapterAsync()
    {
        // Opens the next chapter from its start, since no end fraction is set.
        if (!CanNext) return;
        await NavigateToChapterAsync(ChapterIndex + 1);
    }

    private async Task NavigateToChapterAsync(int index)
    {
        // With a book id the jump goes through the sidebar state, so it takes the same path as
        // sidebar selections; only without one is the chapter loaded directly.
        if (!string.IsNullOrWhiteSpace(BookId) && SidebarState is not null)
        {
            await SidebarState.RequestJumpToChapter(BookId, index);
            return;
        }

        await JumpToChapterAsync(index);
    }

}
