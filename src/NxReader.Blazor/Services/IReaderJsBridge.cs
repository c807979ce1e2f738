/*
 * Declares the .NET side of the reader's calls into its script. Almost every call takes a frame
 * id, so several reader frames can be driven independently. Language config, CSS variable reads,
 * theme watching, background pagination cancel and priority, and the animation-frame wait take no
 * frame id. Callbacks go through the dotNetRef objects passed to the bridge, watch and theme
 * calls.
 */
namespace NxReader.Blazor.Services;

/// <summary>The reader's calls into its JavaScript (host.js): one frame per reader, identified by its id.</summary>
public interface IReaderJsBridge
{
    Task SetDotNetBridgeAsync(string frameId, object dotNetRef);

    Task StartPositionWatchAsync(string frameId, object dotNetRef);

    Task StopPositionWatchAsync(string frameId);

    Task<bool> WriteContentViewDocumentAsync(string frameId, string html);

    /// <summary>
    /// With the defaults the wait allows at most 100 attempts at 50 ms apart, about 5 seconds, and
    /// reports the outcome as a bool.
    /// </summary>
    Task<bool> WaitForContentViewReadyAsync(string frameId, int maxAttempts = 100, int intervalMs = 50);

    Task GotoChapterPageAsync(string frameId, int pageNumber);

    Task<bool> GotoChapterScrollFractionAsync(string frameId, double fraction);

    Task<string?> GetCurrentCfiAsync(string frameId);

    /// <summary>
    /// Both ends of the tuple are nullable, so callers must handle a missing start or end
    /// independently.
    /// </summary>
    Task<(string? StartCfi, string? EndCfi)> GetViewportCfiRangeAsync(string frameId);

    Task RestoreCfiAsync(string frameId, string cfi);

    /// <summary>
    /// wordOverlay is optional and defaults to false, so existing calls leave the overlay off.
    /// </summary>
    Task ToggleEasyReadAsync(string frameId, bool enable, int mode, int langCount, bool wordOverlay = false);

    Task EnableAutoAnnotationAsync(string frameId, bool enable);

    Task SetLanguageConfigAsync(string? sourceLang, string targetLang, string[]? trsLangs);

    Task RetranslateChapterAsync(string frameId);

    /// <summary>
    /// sentenceTexts and sessionId are optional; the session id matches the one given to
    /// SetParallelTranslationSessionAsync for the frame.
    /// </summary>
    Task PushStreamedSentencesAsync(string frameId, Dictionary<string, string[]> sentences, int completed, int total, Dictionary<string, string>? sentenceTexts = null, int? sessionId = null);

    Task SetParallelTranslationSessionAsync(string frameId, int sessionId);

    Task RebuildParallelContentAsync(string frameId);

    Task<string?> GetParagraphTextsAsync(string frameId);

    Task<string?> GetViewportRangeAsync(string frameId);

    Task PushStreamedContentViewSentencesAsync(string frameId, Dictionary<string, string[]> sentences, Dictionary<string, string>? sentenceTexts = null);

    Task PushAnnotationResultAsync(string frameId, string resultJson);

    Task<bool> HasVisibleWordAnnotationsAsync(string frameId);

    /// <summary>
    /// Returns the frame's width and its minimum column width together as a named tuple.
    /// </summary>
    Task<(int Width, int MinColWidth)> GetParallelInfoAsync(string frameId);

    Task ApplyCssStylesBatchAsync(string frameId, object[] styles);

    Task ApplyStylesWhenReadyAsync(string frameId, object[] styles);

    Task SetColumnLayoutAsync(string frameId, int columnCount, string columnRule, int columnGapPx, int minColWidthPx);

    /// <summary>
    /// Takes the same layout arguments as SetColumnLayoutAsync, so both must be changed together.
    /// </summary>
    Task ApplyColumnLayoutWhenReadyAsync(string frameId, int columnCount, string columnRule, int columnGapPx, int minColWidthPx);

    Task SetScrollModeAsync(string frameId, string scrollMode);

    Task<string> GetComputedCssVarAsync(string varName);

    Task StartThemeWatchAsync(object dotNetRef);

    Task StopThemeWatchAsync();

    /// <summary>
    /// The class constraint lets the deserialised result be null.
    /// </summary>
    Task<T?> PrepareTtsSentencesAsync<T>(string frameId) where T : class;

    Task HighlightTtsSentenceAsync(string frameId, int sentenceIndex, double speed);

    Task ClearTtsHighlightAsync(string frameId);

    Task FlashBookmarkTextAsync(string frameId, string cfi);

    Task<int> GetBookmarkTargetPageAsync(string frameId, string cfi);

    /// <summary>
    /// Takes the candidate CFIs and returns a string array of CFIs.
    /// </summary>
    Task<string[]> GetVisibleBookmarkCfisAsync(string frameId, string[] cfis);

    Task ShowBookmarkIndicatorAsync(string frameId, string cfi);

    Task<string?> GenerateContentViewPaginationMapAsync(string frameId, int chapterIndex = 0);

    /// <summary>
    /// The size comes back as a plain int array rather than a tuple.
    /// </summary>
    Task<int[]> GetReaderIframeSizeAsync(string frameId);

    Task WaitForLayoutStableAsync(string frameId);

    Task StartBackgroundPaginationAsync(string frameId, string configJson);

    Task CancelBackgroundPaginationAsync();

    Task PrioritizeBackgroundChapterAsync(int chapterIndex);

    /// <summary>
    /// This is the only call on the bridge that takes a CancellationToken.
    /// </summary>
    Task WaitForAnimationFrameAsync(CancellationToken ct);
}
