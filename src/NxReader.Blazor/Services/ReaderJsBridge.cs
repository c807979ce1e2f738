/*
 * Wraps the page's JavaScript reader functions behind typed C# calls. Each method forwards a frame
 * id and its arguments to a named function on easyreadHost, contentViewBridge or nxReaderInterop
 * through the injected IJSRuntime. Most calls go through InvokeVoidSafeAsync or InvokeSafeAsync.
 * These log JSException and swallow disconnects and cancellations, so a failed call yields a
 * default value instead of throwing. Several streaming and query calls create their own
 * CancellationTokenSource with a 2 or 10 second limit, and the call is dropped when that limit
 * passes. A few calls, such as SetDotNetBridgeAsync, StartThemeWatchAsync and
 * PrepareTtsSentencesAsync, use the runtime directly, so their failures reach the caller.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.JSInterop;

namespace NxReader.Blazor.Services;

public sealed class ReaderJsBridge : IReaderJsBridge
{
    /// <summary>
    /// The only field; the bridge keeps no per-frame data, and frameId is passed to JS unchanged on
    /// every call.
    /// </summary>
    private readonly IJSRuntime _js;

    public ReaderJsBridge(IJSRuntime js)
    {
        // A null runtime fails here at construction rather than at the first interop call.
        _js = js ?? throw new ArgumentNullException(nameof(js));
    }

    /// <summary>
    /// Calls the runtime directly with no catch, so a JSException or a disconnect propagates to the
    /// caller; StartPositionWatchAsync behaves the same way.
    /// </summary>
    public async Task SetDotNetBridgeAsync(string frameId, object dotNetRef)
    {
        await _js.InvokeVoidAsync("easyreadHost.setDotNetBridge", frameId, dotNetRef);
    }

    public async Task StartPositionWatchAsync(string frameId, object dotNetRef)
    {
        await _js.InvokeVoidAsync("easyreadHost.startPositionWatch", frameId, dotNetRef);
    }

    public async Task StopPositionWatchAsync(string frameId)
    {
        // Goes through the safe wrapper, so stopping the watch after the circuit has disconnected
        // completes without throwing.
        await InvokeVoidSafeAsync("easyreadHost.stopPositionWatch", frameId);
    }

    public async Task<bool> WriteContentViewDocumentAsync(string frameId, string html)
    {
        // Returns false when the JS call fails, disconnects or times out, as well as when the JS
        // function itself returns false.
        return await InvokeSafeAsync<bool>("nxReaderInterop.writeIframeDocument", frameId, html);
    }

    public async Task<bool> WaitForContentViewReadyAsync(string frameId, int maxAttempts = 100, int intervalMs = 50)
    {
        // Both limits are passed to JS unchanged; the defaults pair 100 attempts with 50 ms, a
        // product of 5000 ms.
        return await InvokeSafeAsync<bool>("nxReaderInterop.waitForContentViewReady", frameId, maxAttempts, intervalMs);
    }

    public async Task GotoChapterPageAsync(string frameId, int pageNumber)
    {
        await InvokeVoidSafeAsync("easyreadHost.gotoChapterPage", frameId, pageNumber);
    }

    public async Task<bool> GotoChapterScrollFractionAsync(string frameId, double fraction)
    {
        // Catches JSException and disconnects but not TaskCanceledException, so a cancellation
        // reaches the caller.
        try
        {
            return await _js.InvokeAsync<bool>("easyreadHost.gotoChapterScrollFraction", frameId, fraction);
        }
        catch (JSException)
        {
            return false;
        }
        catch (JSDisconnectedException)
        {
            return false;
        }
    }

    public async Task<string?> GetCurrentCfiAsync(string frameId)
    {
        try
        {
            // Only a JSException is turned into null; any other interop exception reaches the
            // caller.
            return await _js.InvokeAsync<string?>("contentViewBridge.getCurrentCfi", frameId);
        }
        catch (JSException)
        {
            return null;
        }
    }

    public async Task<(string? StartCfi, string? EndCfi)> GetViewportCfiRangeAsync(string frameId)
    {
        try
        {
            // Read as a nullable JsonElement, so a JS null result arrives here as null.
            JsonElement? result = await _js.InvokeAsync<JsonElement?>(
                "contentViewBridge.getViewportCfiRange", frameId);
            // Any result that is not a JSON object, including null, yields (null, null).
            if (result is not { ValueKind: JsonValueKind.Object } element)
            {
                return (null, null);
            }

            // Each end is read independently: for example, {"startCfi":"x"} returns ("x", null).
            string? startCfi = element.TryGetProperty("startCfi", out var s) ? s.GetString() : null;
            string? endCfi = element.TryGetProperty("endCfi", out var e) ? e.GetString() : null;
            return (startCfi, endCfi);
        }
        catch (JSException)
        {
            return (null, null);
        }
        catch (JSDisconnectedException)
        {
            return (null, null);
        }
    }

    public async Task RestoreCfiAsync(string frameId, string cfi)
    {
        await InvokeVoidSafeAsync("contentViewBridge.restoreCfi", frameId, cfi);
    }

    public async Task ToggleEasyReadAsync(string frameId, bool enable, int mode, int langCount, bool wordOverlay = false)
    {
        await InvokeVoidSafeAsync("easyreadHost.toggleEasyRead", frameId, enable, mode, langCount, wordOverlay);
    }

    public async Task EnableAutoAnnotationAsync(string frameId, bool enable)
    {
        await InvokeVoidSafeAsync("easyreadHost.enableAutoAnnotation", frameId, enable);
    }

    public async Task SetLanguageConfigAsync(string? sourceLang, string targetLang, string[]? trsLangs)
    {
        try
        {
            // Not tied to a frame. Failures are ignored without logging, unlike the shared
            // wrapper, and a TaskCanceledException is not caught here.
            await _js.InvokeVoidAsync("easyreadHost.setLanguageConfig", sourceLang, targetLang, trsLangs);
        }
        catch (JSDisconnectedException)
        {
            /* ignore */
        }
        catch (JSException)
        {
            /* ignore */
        }
    }

    public async Task RetranslateChapterAsync(string frameId)
    {
        await InvokeVoidSafeAsync("easyreadHost.retranslateChapter", frameId);
    }

    public async Task PushStreamedSentencesAsync(string frameId, Dictionary<string, string[]> sentences, int completed, int total, Dictionary<string, string>? sentenceTexts = null, int? sessionId = null)
    {
        try
        {
            // If JS has not answered within ten seconds, the token cancels the call. The
            // TaskCanceledException is caught below, and this batch of sentences is lost with no
            // retry.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // sessionId is added as a seventh argument only when it has a value; otherwise JS
            // receives six arguments, not an explicit null.
            if (sessionId is not null)
            {
                await _js.InvokeAsync<bool>("easyreadHost._onStreamedSentences", timeoutCts.Token, frameId, sentences, completed, total, sentenceTexts, sessionId.Value);
            }
            else
            {
                await _js.InvokeAsync<bool>("easyreadHost._onStreamedSentences", timeoutCts.Token, frameId, sentences, completed, total, sentenceTexts);
            }
        }
        catch (JSException ex)
        {
            Console.WriteLine($"[JsBridge] PushStreamedSentences JSException: {ex.Message}");
        }
        catch (JSDisconnectedException)
        {
            /* expected during navigation */
        }
        catch (TaskCanceledException)
        {
            /* page busy: the streamed sentences are dropped */
        }
    }

    public async Task SetParallelTranslationSessionAsync(string frameId, int sessionId)
    {
        try
        {
            // Uses a 2-second limit, shorter than the 10 seconds used for sentence pushes.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _js.InvokeVoidAsync(
                "easyreadHost.setParallelTranslationSession",
                timeoutCts.Token,
                frameId,
                sessionId);
        }
        catch (JSException ex)
        {
            Console.WriteLine($"[JsBridge] JSException in easyreadHost.setParallelTranslationSession: {ex.Message}");
        }
        catch (JSDisconnectedException)
        {
            /* expected during navigation */
        }
        catch (TaskCanceledException)
        {
            /* event page temporarily unavailable during startup/navigation */
        }
    }

    public async Task RebuildParallelContentAsync(string frameId)
    {
        await InvokeVoidSafeAsync("easyreadHost.rebuildParallelContent", frameId);
    }

    public async Task<string?> GetParagraphTextsAsync(string frameId)
    {
        try
        {
            // On a JS error, a disconnect or the 2-second timeout this returns null, the same
            // value as a JS null result; GetViewportRangeAsync follows the same pattern.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            return await _js.InvokeAsync<string?>("easyreadHost._getParagraphTexts", timeoutCts.Token, frameId);
        }
        catch (JSException ex)
        {
            Console.WriteLine($"[JsBridge] JSException in easyreadHost._getParagraphTexts: {ex.Message}");
            return null;
        }
        catch (JSDisconnectedException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    public async Task<string?> GetViewportRangeAsync(string frameId)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            return await _js.InvokeAsync<string?>("easyreadHost._getViewportRange", timeoutCts.Token, frameId);
        }
        catch (JSException ex)
        {
            Console.WriteLine($"[JsBridge] JSException in easyreadHost._getViewportRange: {ex.Message}");
            return null;
        }
        catch (JSDisconnectedException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    public async Task PushStreamedContentViewSentencesAsync(string frameId, Dictionary<string, string[]> sentences, Dictionary<string, string>? sentenceTexts = null)
    {
        // Both dictionaries are serialized to JSON strings before the try, so JS receives plain
        // strings. A null sentenceTexts is sent as null, not as the text "null", and a
        // serialization error is not caught.
        var sentencesJson = JsonSerializer.Serialize(sentences);
        var textAttrsJson = sentenceTexts != null ? JsonSerializer.Serialize(sentenceTexts) : null;

        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _js.InvokeAsync<bool>(
                "contentViewBridge.updateTranslationsFromJson",
                timeoutCts.Token,
                frameId, sentencesJson, textAttrsJson);
        }
        catch (JSException ex)
        {
            Console.WriteLine($"[JsBridge] PushStreamedCV JSException: {ex.Message}");
        }
        catch (JSDisconnectedException)
        {
            /* expected during navigation */
        }
        catch (TaskCanceledException)
        {
            /* page busy: the streamed sentences are dropped */
        }
    }

    public async Task PushAnnotationResultAsync(string frameId, string resultJson)
    {
        try
        {
            // A result that is not delivered within two seconds is dropped; the bool JS returns is
            // ignored.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _js.InvokeAsync<bool>("contentViewBridge.enableAnnotationFromResult", timeoutCts.Token, frameId, resultJson);
        }
        catch (JSException ex)
        {
            Console.WriteLine($"[JsBridge] PushAnnotationResult JSException: {ex.Message}");
        }
        catch (JSDisconnectedException)
        {
            /* expected during navigation */
        }
        catch (TaskCanceledException)
        {
            /* page busy: the annotation result is dropped */
        }
    }

    public async Task<bool> HasVisibleWordAnnotationsAsync(string frameId)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Any failure, disconnect or timeout reads as "no visible annotations".
            return await _js.InvokeAsync<bool>(
                "contentViewBridge.hasVisibleWordAnnotations",
                timeoutCts.Token,
                frameId);
        }
        catch (JSException)
        {
            return false;
        }
        catch (JSDisconnectedException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    public async Task<(int Width, int MinColWidth)> GetParallelInfoAsync(string frameId)
    {
        try
        {
            // Only a JSException falls back to width 0 with a minimum column width of 300. A
            // disconnect, or a result lacking width or minColWidth, propagates from here.
            var doc = await _js.InvokeAsync<JsonElement>("easyreadHost.getParallelInfo", frameId);
            var width = doc.GetProperty("width").GetInt32();
            var minColWidth = doc.GetProperty("minColWidth").GetInt32();
            return (width, minColWidth);
        }
        catch (JSException)
        {
            return (0, 300);
        }
    }

    public async Task ApplyCssStylesBatchAsync(string frameId, object[] styles)
    {
        await InvokeVoidSafeAsync("easyreadHost.applyCssStylesBatch", frameId, styles);
    }

    public async Task ApplyStylesWhenReadyAsync(string frameId, object[] styles)
    {
        await InvokeVoidSafeAsync("easyreadHost.applyStylesWhenReady", frameId, styles);
    }

    public async Task SetColumnLayoutAsync(string frameId, int columnCount, string columnRule, int columnGapPx, int minColWidthPx)
    {
        await InvokeVoidSafeAsync("easyreadHost.setColumnLayout", frameId, columnCount, columnRule, columnGapPx, minColWidthPx);
    }

    public async Task ApplyColumnLayoutWhenReadyAsync(string frameId, int columnCount, string columnRule, int columnGapPx, int minColWidthPx)
    {
        await InvokeVoidSafeAsync("easyreadHost.applyColumnLayoutWhenReady", frameId, columnCount, columnRule, columnGapPx, minColWidthPx);
    }

    public async Task SetScrollModeAsync(string frameId, string scrollMode)
    {
        await InvokeVoidSafeAsync("easyreadHost.setScrollMode", frameId, scrollMode);
    }

    public async Task<string> GetComputedCssVarAsync(string varName)
    {
        // InvokeSafeAsync yields null for a string on failure; the ?? turns that, and a JS null,
        // into an empty string, so callers never get null.
        return await InvokeSafeAsync<string>("easyreadHost.getComputedCssVar", varName) ?? string.Empty;
    }

    public async Task StartThemeWatchAsync(object dotNetRef)
    {
        await _js.InvokeVoidAsync("easyreadHost.startThemeWatch", dotNetRef);
    }

    public async Task StopThemeWatchAsync()
    {
        await InvokeVoidSafeAsync("easyreadHost.stopThemeWatch");
    }

    public async Task<T?> PrepareTtsSentencesAsync<T>(string frameId) where T : class
    {
        // Calls the runtime directly, so failures propagate. T is constrained to a class so that a
        // JS null maps to a null result.
        return await _js.InvokeAsync<T?>("easyreadHost.prepareTtsSentences", frameId);
    }

    public async Task HighlightTtsSentenceAsync(string frameId, int sentenceIndex, double speed)
    {
        await InvokeVoidSafeAsync("easyreadHost.highlightTtsSentence", frameId, sentenceIndex, speed);
    }

    public async Task ClearTtsHighlightAsync(string frameId)
    {
        await InvokeVoidSafeAsync("easyreadHost.clearTtsHighlight", frameId);
    }

    public async Task FlashBookmarkTextAsync(string frameId, string cfi)
    {
        // Calls the runtime directly with no catch, unlike ShowBookmarkIndicatorAsync.
        await _js.InvokeVoidAsync("easyreadHost.flashBookmarkText", frameId, cfi);
    }

    public async Task<int> GetBookmarkTargetPageAsync(string frameId, string cfi)
    {
        // A failure yields default(int), which is 0, the same as a JS result of 0.
        return await InvokeSafeAsync<int>("easyreadHost.getBookmarkTargetPage", frameId, cfi);
    }

    public async Task<string[]> GetVisibleBookmarkCfisAsync(string frameId, string[] cfis)
    {
        // A failure or a JS null becomes an empty array, never null.
        return await InvokeSafeAsync<string[]>("easyreadHost.getVisibleBookmarkCfis", frameId, cfis) ?? Array.Empty<string>();
    }

    public async Task ShowBookmarkIndicatorAsync(string frameId, string cfi)
    {
        await InvokeVoidSafeAsync("easyreadHost.showBookmarkIndicator", frameId, cfi);
    }

    public async Task<string?> GenerateContentViewPaginationMapAsync(string frameId, int chapterIndex = 0)
    {
        return await InvokeSafeAsync<string>("easyreadHost.generateContentViewPaginationMap", frameId, chapterIndex);
    }

    public async Task<int[]> GetReaderIframeSizeAsync(string frameId)
    {
        // Null covers both a failed call and a JS null, and either case returns [0, 0].
        var doc = await InvokeSafeAsync<JsonElement?>("easyreadHost.getReaderIframeSize", frameId);
        if (doc is null)
        {
            return new[] { 0, 0 };
        }

        var root = doc.Value;
        var width = root.GetProperty("width").GetInt32();
        var height = root.GetProperty("height").GetInt32();
        // The array holds width first, then height.
        return new[] { width, height };
    }

    public async Task WaitForLayoutStableAsync(string frameId)
    {
        // The bool result is discarded; this only awaits the JS promise, and a failure returns as
        // though it had finished.
        await InvokeSafeAsync<bool>("easyreadHost.waitForLayoutStable", frameId);
    }

    public async Task StartBackgroundPaginationAsync(string frameId, string configJson)
    {
        // The object type argument only satisfies InvokeSafeAsync, since the result is ignored;
        // the two calls that follow do the same.
        await InvokeSafeAsync<object>("easyreadHost.startBackgroundPagination", frameId, configJson);
    }

    public async Task CancelBackgroundPaginationAsync()
    {
        await InvokeSafeAsync<object>("easyreadHost.cancelBackgroundPagination");
    }

    public async Task PrioritizeBackgroundChapterAsync(int chapterIndex)
    {
        await InvokeSafeAsync<object>("easyreadHost.prioritizeBackgroundChapter", chapterIndex);
    }

    public async Task WaitForAnimationFrameAsync(CancellationToken ct)
    {
        // Evaluates a promise that resolves after the next animation frame plus a zero-delay
        // timeout, so the await resumes after the browser has rendered a frame. ct cancels the
        // wait, and as a direct call any cancellation or JS error reaches the caller.
        await _js.InvokeAsync<bool>("eval", ct, "new Promise(function(r){requestAnimationFrame(function(){setTimeout(function(){r(true)},0)})})");
    }

    /// <summary>
    /// Safe JS interop for void calls — ignores JSException and JSDisconnectedException.
    /// </summary>
    private async Task InvokeVoidSafeAsync(string identifier, params object?[] args)
    {
        try
        {
            // args is forwarded as the argument array, so each element becomes one JS argument,
            // and a call with no extra arguments sends an empty array.
            await _js.InvokeVoidAsync(identifier, args);
        }
        catch (JSException ex)
        {
            // Only JSException is logged; disconnects and cancellations below are silent.
            Console.WriteLine($"[JsBridge] JSException in {identifier}: {ex.Message}");
        }
        catch (JSDisconnectedException)
        {
            /* expected during navigation/close */
        }
        catch (TaskCanceledException)
        {
            /* expected during startup/navigation while JS interop is still coming online */
        }
    }

    /// <summary>
    /// Safe JS interop for value-returning calls — returns default on exception.
    /// </summary>
    private async Task<T?> InvokeSafeAsync<T>(string identifier, params object?[] args)
    {
        try
        {
            // The same three exception types are handled as in InvokeVoidSafeAsync, but each
            // returns a value.
            return await _js.InvokeAsync<T>(identifier, args);
        }
        catch (JSException ex)
        {
            Console.WriteLine($"[JsBridge] JSException in {identifier}: {ex.Message}");
            // default(T) is null for reference and nullable types, 0 for int and false for bool;
            // callers above map these to their own fallbacks.
            return default;
        }
        catch (JSDisconnectedException)
        {
            return default;
        }
        catch (TaskCanceledException)
        {
            return default;
        }
    }
}
