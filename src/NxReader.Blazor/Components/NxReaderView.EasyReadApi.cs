/*
 * Handles calls from the reader's JavaScript side, and turns the book's style settings into
 * applied, saved and rendered CSS. HandleEasyReadApi picks an operation by path string and always
 * answers with a string: "true" acknowledgements, JSON payloads, or "false" after an exception.
 * Those operations read or change bookmarks, save reading positions, read book resources and
 * forward word features to optional plugins. Style setters replace the immutable _styleSettings
 * record with a modified copy and then call ApplyAndSaveStyleAsync, which cancels background
 * pagination, reapplies every style and persists the record. Theme setters also update a per-book
 * background override and start or stop theme watching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace NxReader.Blazor.Components;

public partial class NxReaderView
{
    /// <summary>
    /// Does nothing unless a watch is active. Any JavaScript failure while stopping is swallowed,
    /// so the flag is still cleared and a later call returns at once.
    /// </summary>
    private async Task StopThemeWatchAsync()
    {
        if (!_themeWatchActive)
        {
            return;
        }

        try
        {
            await JsBridge.StopThemeWatchAsync();
        }
        catch
        {
        }

        _themeWatchActive = false;
    }

    [JSInvokable]
    public async Task<string> HandleEasyReadApi(string url, string data)
    {
        try
        {
            switch (url)
            {
                case "/EasyRead/api/getBookMarks":
                    // Entries without a CFI are dropped and a null note becomes an empty string,
                    // so JavaScript gets an array of {cfi, note} objects with no nulls.
                    var bookmarks = (await BookmarkStore.ListAsync(BookId))
                        .Where(x => !string.IsNullOrWhiteSpace(x.Cfi))
                        .Select(x => new { cfi = x.Cfi, note = x.Note ?? string.Empty })
                        .ToList();
                    return JsonSerializer.Serialize(bookmarks);
                case "/EasyRead/api/addBookMark":
                    // The new entry gets a 32-character hex id, the current chapter index and a
                    // UTC timestamp. The list is then reloaded from the store, not appended to
                    // locally, so the component's list and the sidebar show exactly what was
                    // stored.
                    var (addCfi, addNote) = ParseBookmarkPayload(data);
                    await BookmarkStore.AddAsync(BookId,
                        new BookmarkEntry(Guid.NewGuid().ToString("N"), BookId, ChapterIndex,
                            addCfi, addNote, DateTimeOffset.UtcNow));
                    var addedBookmarks = await BookmarkStore.ListAsync(BookId);
                    Bookmarks = addedBookmarks.ToList();
                    SidebarState.SetBookmarks(BookId, Bookmarks);
                    // Re-rendering goes through InvokeAsync because this method runs from a
                    // JavaScript call, not from the renderer's own context.
                    await InvokeAsync(StateHasChanged);
                    return "true";
                case "/EasyRead/api/removeBookMark":
                    // Every stored entry at the same position is deleted, whether it matches the
                    // payload exactly or by CfiFragment comparison. An empty or whitespace CFI
                    // deletes nothing but still answers "true".
                    var removeCfi = ReaderCfiPayloadHelper.ParseCfiPayload(data);
                    if (!string.IsNullOrWhiteSpace(removeCfi))
                    {
                        var removeBookmarks = await BookmarkStore.ListAsync(BookId);
                        foreach (var entry in removeBookmarks.Where(x => IsSameCfiPosition(x.Cfi, removeCfi)))
                        {
                            await BookmarkStore.DeleteAsync(BookId, entry.Id);
                        }
                        var remainingBookmarks = await BookmarkStore.ListAsync(BookId);
                        Bookmarks = remainingBookmarks.ToList();
                        SidebarState.SetBookmarks(BookId, Bookmarks);
                        await InvokeAsync(StateHasChanged);
                    }
                    return "true";
                case "/EasyRead/api/putLastPosition":
                    // 章节加载期间（含尾帧竞态），原 WebView 会在加载完成前直接忽略坐标保存事件。
                    // 这里同步对齐该行为，避免 _isLoading/_pendingLoad 尚未更新时再处理消息。
                    if (_pendingLoad || _isLoading || _loadGeneration != _positionLoadGeneration)
                    {
                        return "true";
                    }
                    // A report is also dropped when its load generation differs from the current
                    // one. Only reports that pass that check get here and have their start and end
                    // CFIs parsed.
                    var (cfi, endCfi) = ParsePositionPayload(data);
                    // In paged mode, a start CFI that IsDegenerateChapterStartCfi flags is ignored
                    // while the viewport already shows a different CFI, or while a different CFI
                    // is waiting to be restored after pagination. This keeps such a report from
                    // overwriting the saved position.
                    if (UsesPagedChapterNavigation()
                        && IsDegenerateChapterStartCfi(cfi)
                        && ((!string.IsNullOrWhiteSpace(_viewportStartCfi) && !string.Equals(_viewportStartCfi, cfi, StringComparison.Ordinal))
                            || (!string.IsNullOrWhiteSpace(_pendingRestoreCfiAfterPagination) && !string.Equals(_pendingRestoreCfiAfterPagination, cfi, StringComparison.Ordinal))))
                    {
                        return "true";
                    }
                    // While a page restore after pagination is pending, reports are ignored until
                    // the current page reaches it. For example, with page 5 expected and
                    // _chapterPage still at 1, the report is dropped.
                    if (UsesPagedChapterNavigation()
                        && _pendingRestorePageAfterPagination is { } expectedChapterPage
                        && expectedChapterPage > 0
                        && _chapterPage != expectedChapterPage)
                    {
                        return "true";
                    }
                    // The first accepted report raises OnChapterChanged once for the current
                    // chapter. The flag is set before the callback is awaited.
                    if (!_firstPositionReceived)
                    {
                        _firstPositionReceived = true;
                        await OnChapterChanged.InvokeAsync(ChapterIndex);
                    }
                    // The position is saved even when the end CFI is missing. Only the range
                    // tracking below needs both ends.
                    await PositionStore.SetAsync(BookId, CreateReadingPosition(ChapterIndex, cfi));
                    // 维护 CFI 区间列表以计算已读范围，同时更新当前可见窗口区间
                    if (!string.IsNullOrWhiteSpace(cfi) && !string.IsNullOrWhiteSpace(endCfi))
                    {
                        // Each visible range is added to the fragment list that drives the
                        // completion percentage, and saving that list is scheduled instead of done
                        // here.
                        _cfiFragments.AddFragment(cfi, endCfi, ChapterIndex);
                        ScheduleFragmentSave();
                        UpdateCompletionPct();
                        _viewportStartCfi = cfi;
                        _viewportEndCfi = endCfi;

                        // 更新视口宽度百分比：当前可见区间占总页数的比例
                        if (_paginationData is { TotalPages: > 0 })
                        {
                            // The width is the chapter-local page span divided by the total page
                            // count. For example, pages 3 to 4 out of 200 give (4 - 3 + 1) / 200 *
                            // 100 = 1.0. When the end page comes before the start page, the
                            // previous value is kept.
                            var startChapterLocalPage = _paginationData.ChapterLocalIndexOf(cfi, ChapterIndex);
                            var endChapterLocalPage = _paginationData.ChapterLocalIndexOf(endCfi, ChapterIndex);

                            if (endChapterLocalPage >= startChapterLocalPage)
                            {
                                _viewportWidthPct = (double)(endChapterLocalPage - startChapterLocalPage + 1) / _paginationData.TotalPages * 100.0;
                            }
                        }
                        // The re-render is started and not awaited, so the bookmark-state update
                        // below is not delayed.
                        _ = InvokeAsync(StateHasChanged);
                    }
                    // 更新书签按钮状态
                    await UpdateBookmarkStateFromCfiAsync();
                    return "true";
                case "/EasyRead/api/readFile":
                    // A payload that does not parse, or has no URL, gets an error object. Every
                    // readFile reply has the same shape: ok, error, text and base64, with the
                    // unused fields null.
                    var readRequest = ParseReadFileRequest(data);
                    if (readRequest is null || string.IsNullOrWhiteSpace(readRequest.Url))
                    {
                        return "{\"ok\":false,\"error\":\"Invalid readFile request.\"}";
                    }

                    // The URL must map to a local path. If it does not, the resolver's reason is
                    // passed back in the error text.
                    if (!TryResolveLocalPath(readRequest.Url, out var path, out var resolveError))
                    {
                        return JsonSerializer.Serialize(new { ok = false, error = "Invalid file url: " + resolveError });
                    }

                    // 检测是否请求二进制/arraybuffer 响应（图片等资源）
                    var isBinaryRequest = string.Equals(readRequest.ResponseType, "arraybuffer", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(readRequest.ResponseType, "blob", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(readRequest.ResponseType, "binary", StringComparison.OrdinalIgnoreCase);

                    if (isBinaryRequest)
                    {
                        // 二进制响应：返回 base64 编码的字节数据
                        if (TryReadFromEpubArchive(path, out var archiveBytes, out var archiveError))
                        {
                            return JsonSerializer.Serialize(new { ok = true, error = (string?)null, text = (string?)null, base64 = Convert.ToBase64String(archiveBytes) });
                        }
                        if (!File.Exists(path))
                        {
                            var sibling = TryResolveNearbyEpub(path);
                            if (sibling is not null)
                            {
                                path = sibling;
                            }
                            else
                            {
                                return JsonSerializer.Serialize(new { ok = false, error = "File not found. url=" + readRequest.Url + ", path=" + path + (archiveError is null ? "" : ", archiveError=" + archiveError) });
                            }
                        }
                        try
                        {
                            var bytes = await File.ReadAllBytesAsync(path);
                            return JsonSerializer.Serialize(new { ok = true, error = (string?)null, text = (string?)null, base64 = Convert.ToBase64String(bytes) });
                        }
                        catch (Exception readError)
                        {
                            return JsonSerializer.Serialize(new { ok = false, error = "Read bytes failed. path=" + path + ", error=" + readError.Message });
                        }
                    }

                    // 文本响应（原有行为）
                    if (TryReadTextFromEpubArchive(path, out var archiveText, out var textArchiveError))
                    {
                        return JsonSerializer.Serialize(new { ok = true, error = (string?)null, text = archiveText, base64 = (string?)null });
                    }
                    // The text branch tries the archive and then the disk path only. A failed
                    // archive read is reported together with the missing file.
                    if (!File.Exists(path))
                    {
                        return JsonSerializer.Serialize(new { ok = false, error = "File not found. url=" + readRequest.Url + ", path=" + path + (textArchiveError is null ? "" : ", archiveError=" + textArchiveError) });
                    }
                    try
                    {
                        var content = await File.ReadAllTextAsync(path);
                        return JsonSerializer.Serialize(new { ok = true, error = (string?)null, text = content, base64 = (string?)null });
                    }
                    catch (Exception readError)
                    {
                        return JsonSerializer.Serialize(new { ok = false, error = "Read text failed. path=" + path + ", error=" + readError.Message });
                    }
                case "/EasyRead/api/goBack":
                    // Closing is marshalled through InvokeAsync, as with the re-renders, because
                    // the request arrives from JavaScript.
                    await InvokeAsync(RequestClose);
                    return "true";
                case "/EasyRead/api/translateWords":
                    // Translation goes to the first provider that is present: the EasyRead plugin,
                    // then the TranslateWordsHandler delegate, then the annotation plugin. With
                    // none of them, the reply is a plain "true".
                    if (EasyReadPlugin is not null)
                    {
                        var result = await EasyReadPlugin.TranslateAsync(new ReaderEasyReadRequest(data ?? ""));
                        return JsonSerializer.Serialize(result);
                    }
                    if (TranslateWordsHandler is not null)
                    {
                        return await TranslateWordsHandler(new ReaderTranslateWordsRequest(data));
                    }
                    if (AnnotationPlugin is not null)
                    {
                        // A book with no language, or a blank one, is translated as "en". The
                        // reply pairs that language with the results, for example
                        // {"lang":"en","results":...}.
                        var lang = string.IsNullOrWhiteSpace(Book?.Language) ? "en" : Book!.Language;
                        var results = await AnnotationPlugin.TranslateWordsAsync(data ?? "", lang);
                        return JsonSerializer.Serialize(new { lang, results });
                    }
                    return "true";
                case "/EasyRead/api/getWord":
                    // "{}" means no entry. It is returned when no dictionary plugin is present,
                    // and also by the helper for a blank word or a null lookup result.
                    if (DictionaryPlugin is not null)
                    {
                        return await HandleDictionaryLookupApiAsync(data);
                    }
                    return "{}";
                case "/EasyRead/api/markAs":
                    // Without the plugin, the request is acknowledged with "true" instead of a
                    // result object, just like the answer, wordbook and speak routes below.
                    if (WordLearningPlugin is not null)
                    {
                        return await HandleMarkWordApiAsync(data);
                    }
                    return "true";
                case "/EasyRead/api/answer":
                    if (WordLearningPlugin is not null)
                    {
                        return await HandleAnswerWordApiAsync(data);
                    }
                    return "true";
                case "/EasyRead/api/wordbookOp":
                    if (WordbookPlugin is not null)
                    {
                        return await HandleWordbookApiAsync(data);
                    }
                    return "true";
                case "/EasyRead/api/showDict":
                    // showDict and the two menu events need no work on this side and are only
                    // acknowledged.
                    return "true";
                case "/EasyRead/api/speak":
                    if (ReadAloudPlugin is not null)
                    {
                        return await HandleSpeakApiAsync(data);
                    }
                    return "true";
                case "/EasyRead/api/menuHidden":
                case "/EasyRead/api/menuShown":
                    return "true";
                default:
                    return "true";
            }
        }
        catch (Exception ex)
        {
            // The localized format string gets the exception message, and the caller receives
            // "false" instead of the exception.
            StatusMessage = string.Format(L("Reader.EasyReadApiError"), ex.Message);
            await InvokeAsync(StateHasChanged);
            return "false";
        }
    }

    /// <summary>
    /// A null payload is read as an empty object. The word is trimmed and must not be blank. The
    /// optional "wordLang" field and the book's language are both passed to the plugin.
    /// </summary>
    private async Task<string> HandleDictionaryLookupApiAsync(string data)
    {
        using var doc = JsonDocument.Parse(data ?? "{}");
        var root = doc.RootElement;
        var word = GetJsonString(root, "word")?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(word))
        {
            return "{}";
        }
        var result = await DictionaryPlugin!.LookupAsync(
            new ReaderDictionaryLookupRequest(word, GetJsonString(root, "wordLang"), BookLanguage));
        return result is null ? "{}" : JsonSerializer.Serialize(result);
    }

    /// <summary>
    /// "refId" is preferred and "word" is the fallback. A payload with neither is acknowledged
    /// without calling the plugin. The optional "krankKey" and the book id are passed through.
    /// </summary>
    private async Task<string> HandleMarkWordApiAsync(string data)
    {
        using var doc = JsonDocument.Parse(data ?? "{}");
        var root = doc.RootElement;
        var refId = GetJsonString(root, "refId") ?? GetJsonString(root, "word") ?? "";
        if (string.IsNullOrWhiteSpace(refId))
        {
            return "true";
        }
        var result = await WordLearningPlugin!.MarkAsync(refId, GetJsonString(root, "krankKey"), BookId);
        return JsonSerializer.Serialize(result);
    }

    /// <summary>
    /// Both an id (refId, or else word) and a non-blank answer are needed, or the call is skipped
    /// with "true".
    /// </summary>
    private async Task<string> HandleAnswerWordApiAsync(string data)
    {
        using var doc = JsonDocument.Parse(data ?? "{}");
        var root = doc.RootElement;
        var refId = GetJsonString(root, "refId") ?? GetJsonString(root, "word") ?? "";
        var answer = GetJsonString(root, "answer") ?? "";
        if (string.IsNullOrWhiteSpace(refId) || string.IsNullOrWhiteSpace(answer))
        {
            return "true";
        }
        var result = await WordLearningPlugin!.AnswerAsync(refId, answer, GetJsonString(root, "krankKey"), BookId);
        return JsonSerializer.Serialize(result);
    }

    /// <summary>
    /// Removal happens only when "remove" is the JSON string "true", in any letter case. A JSON
    /// boolean is not a string, so it reads as null and the word is saved instead.
    /// </summary>
    private async Task<string> HandleWordbookApiAsync(string data)
    {
        using var doc = JsonDocument.Parse(data ?? "{}");
        var root = doc.RootElement;
        var word = GetJsonString(root, "word")?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(word))
        {
            return "true";
        }
        if (string.Equals(GetJsonString(root, "remove"), "true", StringComparison.OrdinalIgnoreCase))
        {
            await WordbookPlugin!.RemoveWordAsync(word);
        }
        else
        {
            await WordbookPlugin!.SaveWordAsync(word, BookId);
        }
        return "true";
    }

    /// <summary>
    /// "text" is preferred and "word" is the fallback. "langCode" is optional and may reach the
    /// plugin as null.
    /// </summary>
    private async Task<string> HandleSpeakApiAsync(string data)
    {
        using var doc = JsonDocument.Parse(data ?? "{}");
        var root = doc.RootElement;
        var text = GetJsonString(root, "text") ?? GetJsonString(root, "word") ?? "";
        if (string.IsNullOrWhiteSpace(text))
        {
            return "true";
        }
        await ReadAloudPlugin!.SpeakTextAsync(text, GetJsonString(root, "langCode"));
        return "true";
    }

    /// <summary>
    /// A null on either side never matches. Exact ordinal equality is checked first, before the
    /// CfiFragment comparison.
    /// </summary>
    private static bool IsSameCfiPosition(string? a, string? b)
    {
        if (a is null || b is null)
            return false;
        return string.Equals(a, b, StringComparison.Ordinal) || CfiFragment.CompareStrings(a, b) == 0;
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, so numbers, booleans and
    /// JSON null all read as absent. The root must be a JSON object for TryGetProperty to work.
    /// </summary>
    private static string? GetJsonString(JsonElement root, string propertyName)
    {
        return root.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Nullable values are compared exactly, so a null option shows as active when no font scale is
    /// stored.
    /// </summary>
    private bool IsFontSizeActive(double? value) => _styleSettings.FontSizeScale == value;

    private bool IsLineHeightActive(string value) => string.Equals(_styleSettings.LineHeight, value, StringComparison.Ordinal);

    private bool IsLetterSpacingActive(string value) => string.Equals(_styleSettings.LetterSpacing, value, StringComparison.Ordinal);

    private bool IsWordSpacingActive(string value) => string.Equals(_styleSettings.WordSpacing, value, StringComparison.Ordinal);

    private bool IsColumnModeActive(string value) => string.Equals(_styleSettings.ColumnMode, value, StringComparison.Ordinal);

    /// <summary>
    /// A stored null counts as 3.0, so the 3.0 option shows as active when no gap has been chosen.
    /// </summary>
    private bool IsColumnGapActive(double? value) => (_styleSettings.ColumnGapRem ?? 3.0) == value;

    private bool IsMinColumnWidthActive(double? value) => _styleSettings.MinColumnWidthRem == value;

    /// <summary>
    /// This setter and those below all follow the same pattern: replace the record with a changed
    /// copy, then apply and save it in one step.
    /// </summary>
    private Task SetFontSizeAsync(double? value)
    {
        _styleSettings = _styleSettings with { FontSizeScale = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetFontFamilyKeyAsync(string fontKey)
    {
        // The font choice is stored per book language, so a book in another language keeps its own
        // font key.
        _styleSettings = _styleSettings.WithFontFamilyKey(BookLanguage, fontKey);
        return ApplyAndSaveStyleAsync();
    }

    private Task SetBoldAsync(bool value)
    {
        _styleSettings = _styleSettings with { IsBold = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetJustifyAsync(bool value)
    {
        _styleSettings = _styleSettings with { IsJustified = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetLineHeightAsync(string value)
    {
        _styleSettings = _styleSettings with { LineHeight = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetLetterSpacingAsync(string value)
    {
        _styleSettings = _styleSettings with { LetterSpacing = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetWordSpacingAsync(string value)
    {
        _styleSettings = _styleSettings with { WordSpacing = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetColumnModeAsync(string value)
    {
        _styleSettings = _styleSettings with { ColumnMode = value };
        return ApplyAndSaveStyleAsync();
    }

    /// <summary>当前书籍的有效滚动模式，考虑默认值。</summary>
    public string EffectiveScrollMode => _styleSettings.ScrollMode ?? DefaultScrollMode;

    /// <summary>
    /// Compares the stored value, not EffectiveScrollMode, so a null option is active when the book
    /// follows the default.
    /// </summary>
    private bool IsScrollModeActive(string value) =>
        _styleSettings.ScrollMode == value;

    /// <summary>是否为竖式滚动模式（竖横/竖片）。</summary>
    private bool IsVerticalScrollMode => EffectiveScrollMode.StartsWith("v-");

    /// <summary>当前存储的滚动模式值（null 表示跟随上下文默认）。</summary>
    public string? PersistedScrollMode => _styleSettings.ScrollMode;

    /// <summary>设置指定书滚动模式。</summary>
    public Task SetScrollModeAsync(string? value)
    {
        // Passing null clears the book's own setting, and EffectiveScrollMode falls back to
        // DefaultScrollMode.
        _styleSettings = _styleSettings with { ScrollMode = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetColumnDividerAsync(bool value)
    {
        _styleSettings = _styleSettings with { ShowColumnDivider = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetColumnGapAsync(double? value)
    {
        _styleSettings = _styleSettings with { ColumnGapRem = value };
        return ApplyAndSaveStyleAsync();
    }

    private Task SetMinColumnWidthAsync(double? value)
    {
        _styleSettings = _styleSettings with { MinColumnWidthRem = value };
        return ApplyAndSaveStyleAsync();
    }

    /// <summary>
    /// The background override is synced before styles are applied and saved. After that, only
    /// "auto" keeps a theme watch running, and every other choice stops any running watch.
    /// </summary>
    private async Task SetThemeAsync(string? themeKey)
    {
        _styleSettings = _styleSettings with { Theme = themeKey };
        await SyncReaderThemeOverrideAsync();
        await ApplyAndSaveStyleAsync();
        if (themeKey == "auto")
        {
            await StartThemeWatchAsync();
        }
        else
        {
            await StopThemeWatchAsync();
        }
    }

    private async Task SetInvertedAsync(bool value)
    {
        _styleSettings = _styleSettings with { IsThemeInverted = value };
        await SyncReaderThemeOverrideAsync();
        await ApplyAndSaveStyleAsync();
    }

    /// <summary>
    /// True for any named theme. A null theme or "auto" counts as not preset.
    /// </summary>
    private bool IsPresetTheme => _styleSettings.Theme is not null and not "auto";

    private Task SyncReaderThemeOverrideAsync()
    {
        // With no theme, the background is white. "auto" passes null. A named theme passes its
        // background colour, or null when that colour is empty.
        var themeBg = _styleSettings.Theme switch
        {
            null => "#ffffff",
            "auto" => (string?)null,
            _ => GetThemeColors().bg is { Length: > 0 } bg ? bg : (string?)null,
        };
        return ReaderThemeOverride.SetAsync(BookId, themeBg);
    }

    private async Task ApplyAndSaveStyleAsync()
    {
        // Background pagination is marked not started and cancelled on the JavaScript side before
        // the new styles are applied, so it does not go on using the previous settings. Failures
        // to cancel are ignored.
        _backgroundPaginationStarted = false;
        try
        {
            await JsBridge.CancelBackgroundPaginationAsync();
        }
        catch
        {
        }

        await ApplyAllStylesAsync();
        // The settings are saved only after they are applied. An exception while applying skips
        // the save.
        await ReadingStyleService.SaveAsync(_styleSettings, this);
    }

    private string GetResolvedFontFamilyCss()
    {
        // Resolves the font key stored for the book's language to CSS. When FontService returns
        // null, the result is an empty string, so no font-family is emitted.
        var fontKey = _styleSettings.GetFontFamilyKey(BookLanguage);
        return FontService.GetFontFamilyCss(BookLanguage, fontKey) ?? "";
    }

    private string GetReaderPageStyle()
    {
        var (fg, bg) = GetThemeColors();
        // Without a theme background, no custom properties are emitted and the page keeps its
        // default colours.
        if (string.IsNullOrEmpty(bg))
        {
            return "";
        }

        return $"--reader-bg: {bg}; --reader-fg: {fg};";
    }

    private string BuildSrcdocHtmlStyle()
    {
        // Builds the inline style attribute for the srcdoc's root element. The number is formatted
        // with the invariant culture, so 1.25 never becomes "1,25". For example, a scale of 1.25
        // with bold on and no font, colours or spacing gives `
        // style="font-size:1.25em;font-weight:bold"`.
        var declarations = new List<string>(8);
        if (_styleSettings.FontSizeScale is not null)
        {
            declarations.Add(
                $"font-size:{_styleSettings.FontSizeScale.Value.ToString(CultureInfo.InvariantCulture)}em");
        }

        var fontFamily = GetResolvedFontFamilyCss();
        if (!string.IsNullOrEmpty(fontFamily))
        {
            declarations.Add($"font-family:{fontFamily}");
        }
        if (_styleSettings.IsBold)
        {
            declarations.Add("font-weight:bold");
        }
        if (_styleSettings.IsJustified)
        {
            declarations.Add("text-align:justify");
        }
        if (!string.IsNullOrEmpty(_styleSettings.LineHeight))
        {
            declarations.Add($"line-height:{_styleSettings.LineHeight}");
        }
        if (!string.IsNullOrEmpty(_styleSettings.LetterSpacing))
        {
            declarations.Add($"letter-spacing:{_styleSettings.LetterSpacing}");
        }
        if (!string.IsNullOrEmpty(_styleSettings.WordSpacing))
        {
            declarations.Add($"word-spacing:{_styleSettings.WordSpacing}");
        }
        var (fg, bg) = GetThemeColors();
        if (!string.IsNullOrEmpty(fg))
        {
            declarations.Add($"color:{fg}");
        }
        if (!string.IsNullOrEmpty(bg))
        {
            declarations.Add($"background-color:{bg}");
        }

        // The leading space lets the result be added straight after a tag name. With no settings
        // it is an empty string.
        return declarations.Count > 0
            ? " style=\"" + string.Join(";", declarations) + "\""
            : "";
    }

    /// <summary>
    /// 生成 srcdoc 内 p 元素间距 CSS。
    /// 当行高 > 1 时，按“段间距 = 行高 × 0.5”计算 p 下外边距。
    /// </summary>
    private string BuildSrcdocParaSpacing()
    {
        var lineHeight = _styleSettings.LineHeight;
        if (string.IsNullOrEmpty(lineHeight)) return "";

        // Only a plain number above 1 adds spacing. For example, "1.6" gives 1.6 * 0.5 = 0.80em,
        // while "1", "normal" or "24px" give no rule.
        if (double.TryParse(lineHeight, NumberStyles.Float, CultureInfo.InvariantCulture, out var lhVal)
            && lhVal > 1)
        {
            var extra = lhVal * 0.5;
            var extraStr = extra.ToString("F2", CultureInfo.InvariantCulture);
            return $"p {{ margin-bottom: {extraStr}em !important; }}";
        }
        return "";
    }
}
