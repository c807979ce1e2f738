/*
 * Builds the complete HTML document that the reader iframe loads through srcdoc, then pushes the
 * reader's style settings into that frame and handles sidebar navigation. The generated page
 * embeds chapter markup, base styles and scripts. Those scripts expose an annotation and CFI API
 * on window.__contentView, save the reading position with a debounce, restore a saved position,
 * and report word clicks through window.easyreadApi. The style methods resolve theme colors, which
 * the auto theme reads from the host's CSS variables, and send font, color, column and scroll-mode
 * values to the frame identified by _frameId through JsBridge. The navigation methods share
 * ChapterIndex, _loadGeneration, _paginationData and the viewport CFI fields to decide whether a
 * bookmark can be cued in place, which page it falls on, and whether a paged chapter jump must
 * wait for pagination.
 */
using System.Text.Encodings.Web;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NxReader.Blazor.Services;
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace NxReader.Blazor.Components;

public partial class NxReaderView
{
    /// <summary>
    /// htmlContent goes into #columnsContainer as given, with no encoding. In the page script,
    /// withScrollPreservation keeps the reading spot across DOM changes from annotation: it
    /// captures a CFI, runs the change, then resolves the CFI again. When the vertical scroll is at
    /// 1px or less it resets to the top instead. The captured CFI is reused while the scroll
    /// position has moved by no more than 1px. For example, with a cached position of 500, a
    /// current position of 500 reuses the cached CFI, while 800 generates a new one. This stops
    /// repeated annotation passes from drifting the view.
    /// </summary>
    private string BuildContentViewSrcdoc(
        string htmlContent, string? savedCfi = null, bool scrollToEnd = false)
    {
        // The CFI is placed inside a double-quoted JavaScript string literal (_savedCfiStr), so it
        // is JavaScript-escaped. The restore script tries an "epubcfi(" string through
        // decodeCfiString first. Otherwise it parses JSON and resolves it only when blockIndex is
        // a number. Any parse error is swallowed.
        var encodedCfi = savedCfi != null
            ? JavaScriptEncoder.Default.Encode(savedCfi)
            : "";

        // The base tag makes relative URLs in the chapter markup, such as images and links,
        // resolve against ContentBaseUrl. The URL is HTML-encoded because it sits inside an
        // attribute value.
        var baseTag = !string.IsNullOrEmpty(ContentBaseUrl)
            ? $"<base href=\"{HtmlEncoder.Default.Encode(ContentBaseUrl)}\">"
            : "";

        // The result is placed immediately after "<html", so it must be empty or start with a
        // space.
        var htmlStyle = BuildSrcdocHtmlStyle();
        // The result is placed inside the first <style> block, after the container rules and
        // before the element rules.
        var paraSpacing = BuildSrcdocParaSpacing();

        // In this verbatim interpolated string, doubled braces give literal CSS and JS braces, and
        // doubled quotes give literal quotes. ContentCss comes after easyread.css, so at equal
        // specificity it wins. contentView.js must load before the IIFE, because the IIFE returns
        // early when Annotator is undefined. In that case window.__contentView stays the boolean
        // true instead of the API object. The position saver waits 2000 ms after the last scroll
        // event, and also saves when the page becomes hidden, on beforeunload, and in destroy. A
        // save is skipped when the CFI JSON matches the last one saved. With scrollToEnd, only a
        // data attribute is set, and another script does the actual scroll.
        return $@"<!DOCTYPE html>
<html{htmlStyle}>
<head>
{baseTag}
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
<style>
* {{ margin: 0; padding: 0; box-sizing: border-box; }}
html {{ width: 100%; height: 100%; overflow: hidden; }}
body {{ width: 100%; height: 100%; overflow: hidden; }}
#columnsContainer {{
  width: 100%; height: 100%; box-sizing: border-box;
  overflow-y: auto; overflow-x: hidden;
  padding: 1rem 3rem 3.5rem 3rem;
}}
{paraSpacing}
img {{ max-width: 100%; height: auto; }}
h1, h2, h3, h4, h5, h6 {{
  margin-top: 1.4em; margin-bottom: 0.6em;
  font-family: sans-serif; line-height: 1.3;
}}
h1 {{ font-size: 1.8em; border-bottom: 1px solid #e5e7eb; padding-bottom: 0.3em; }}
h2 {{ font-size: 1.5em; border-bottom: 1px solid #e5e7eb; padding-bottom: 0.25em; }}
h3 {{ font-size: 1.25em; }}
h4 {{ font-size: 1.1em; }}
table {{
  border-collapse: collapse; width: 100%;
  margin: 1.2em 0; font-size: 0.92em;
  border: 1px solid #d1d5db; border-radius: 0.35rem; overflow: hidden;
}}
thead {{ background: #f3f4f6; border-bottom: 2px solid #9ca3af; }}
th {{ border: 1px solid #d1d5db; padding: 0.6em 0.8em; font-weight: 600; text-align: left; }}
td {{ border: 1px solid #e5e7eb; padding: 0.5em 0.8em; }}
tbody tr:nth-child(even) {{ background: #f9fafb; }}
code {{
  font-family: 'SF Mono', 'Fira Code', Menlo, Consolas, monospace;
  font-size: 0.88em; background: #f3f4f6;
  padding: 0.15em 0.35em; border-radius: 0.25em;
}}
pre {{
  background: #1e1e2e; color: #cdd6f4;
  padding: 1em 1.2em; border-radius: 0.5rem;
  overflow-x: auto; margin: 1em 0; line-height: 1.5;
}}
pre code {{ background: transparent; padding: 0; color: inherit; }}
blockquote {{
  border-left: 4px solid #60a5fa;
  margin: 1em 0; padding: 0.5em 1em;
  background: rgba(219, 234, 254, 0.3);
  color: #4b5563;
}}
blockquote p {{ margin: 0.3em 0; }}
ul, ol {{ padding-left: 1.8em; margin: 0.6em 0; }}
li {{ margin: 0.25em 0; }}
hr {{ border: none; border-top: 1px solid #d1d5db; margin: 1.5em 0; }}
a {{ color: #2563eb; text-decoration: none; }}
a:hover {{ text-decoration: underline; }}
</style>
<link rel=""stylesheet"" href=""/_content/NxReader.EzReader/ezreader/css/easyread.css?v={EasyReadAssetVersion}"">
{(string.IsNullOrWhiteSpace(ContentCss) ? "" : "<style>" + ContentCss + "</style>")}
</head>
<body>
<div id=""columnsContainer"">{htmlContent}</div>
<script>
window.__contentView = true;
window._contentViewReady = true;
window._contentViewFrameId = ""{_frameId}"";
</script>
<script src=""/_content/NxReader.EzReader/ezreader/js/contentView.js?v={EasyReadAssetVersion}""></script>
<script>
(function() {{
  var container = document.getElementById('columnsContainer');
  if (!container || typeof Annotator === 'undefined') return;
  var annotator = new Annotator(container);
  var config = {{ mode: 'none' }};
  var autoEnabled = false;
  var bookmarkRuntime = window.ContentViewBookmarkRuntime;
  function generateCFI() {{
    return bookmarkRuntime
      ? bookmarkRuntime.generateCFI(container, container)
      : {{ blockIndex: 0, charOffset: 0 }};
  }}
  function generateEndCFI() {{
    return bookmarkRuntime
      ? bookmarkRuntime.generateEndCFI(container, container)
      : {{ blockIndex: 0, charOffset: 0 }};
  }}
  function resolveCFI(cfi, smooth) {{
    if (!bookmarkRuntime || !cfi) return;
    bookmarkRuntime.resolveCFI(cfi, container, container, smooth);
  }}
  function resolveCfiRange(cfi) {{
    if (!bookmarkRuntime || !cfi) return null;
    return bookmarkRuntime.resolveCfiRange(cfi, container);
  }}
  var cachedCFI = null;
  var cachedScrollPos = -1;
  function withScrollPreservation(fn) {{
    var cs = getComputedStyle(container);
    var isH = cs.scrollSnapType && cs.scrollSnapType.indexOf('x') >= 0;
    var curPos = isH ? container.scrollLeft : container.scrollTop;
    if (!isH && curPos <= 1) {{
      fn();
      container.scrollTop = 0;
      cachedCFI = null;
      cachedScrollPos = 0;
      return;
    }}
    var userScrolled = !cachedCFI || Math.abs(curPos - cachedScrollPos) > 1;
    var cfi = userScrolled ? generateCFI() : cachedCFI;
    fn();
    resolveCFI(cfi);
    cachedCFI = cfi;
    cachedScrollPos = isH ? container.scrollLeft : container.scrollTop;
  }}
  function signalParallelAnnotationReady() {{
    if (!window._parallelMode) return;
    window._parallelAnnotationReady = {{
      timestamp: Date.now(),
      frameId: window._contentViewFrameId || null
    }};
  }}
  window.__contentView = {{
    setAnnotation: function(cfg) {{
      config = cfg || {{ mode: 'none' }};
      console.log('[WordOverlay][CV] setAnnotation: mode=' + config.mode + ' autoEnabled=' + autoEnabled + ' lookUp keys=' + (config.lookUp ? Object.keys(config.lookUp).length : 0));
      if (autoEnabled && config.mode !== 'none') {{
        withScrollPreservation(function() {{
          if (config.mode === 'sentence') {{
            document.body.classList.add('er-sentence');
          }} else {{
            document.body.classList.remove('er-sentence');
          }}
          annotator.setConfig(config);
          annotator.clearAll();
          annotator.annotateAll();
          console.log('[WordOverlay][CV] setAnnotation: annotated (autoEnabled path), ruby count=' + document.querySelectorAll('ruby').length);
        }});
        signalParallelAnnotationReady();
      }} else {{
        if (config.mode === 'sentence') {{
          document.body.classList.add('er-sentence');
        }} else {{
          document.body.classList.remove('er-sentence');
        }}
        console.log('[WordOverlay][CV] setAnnotation: skipped annotation (autoEnabled=' + autoEnabled + ')');
      }}
    }},
    enableAutoAnnotation: function(enable) {{
      var wasEnabled = autoEnabled;
      autoEnabled = enable;
      console.log('[WordOverlay][CV] enableAutoAnnotation: enable=' + enable + ' wasEnabled=' + wasEnabled + ' config.mode=' + (config ? config.mode : 'null') + ' lookUp keys=' + (config && config.lookUp ? Object.keys(config.lookUp).length : 0));
      if (enable && !wasEnabled && config && config.mode !== 'none') {{
        try {{
          withScrollPreservation(function() {{
            if (config.mode === 'sentence') {{
              document.body.classList.add('er-sentence');
            }}
            annotator.setConfig(config);
            annotator.annotateAll();
          }});
          signalParallelAnnotationReady();
          console.log('[WordOverlay][CV] enableAutoAnnotation: annotated, ruby count=' + document.querySelectorAll('ruby').length);
        }} catch(e) {{
          console.error('[WordOverlay][CV] enableAutoAnnotation ERROR:', e);
        }}
      }} else if (enable && wasEnabled) {{
        console.log('[WordOverlay][CV] enableAutoAnnotation: already enabled, skipping re-annotation to preserve updateTranslations data');
      }} else if (!enable) {{
        withScrollPreservation(function() {{
          annotator.clearAll();
          document.body.classList.remove('er-sentence');
        }});
        signalParallelAnnotationReady();
      }}
      return true;
    }},
    updateTranslations: function(lookUp, sentences) {{
      withScrollPreservation(function() {{
        annotator.updateTranslations(lookUp, sentences);
      }});
      signalParallelAnnotationReady();
    }},
    refreshAnnotationLayout: function() {{
      if (!autoEnabled || !config || config.mode === 'none') return false;
      withScrollPreservation(function() {{
        if (config.mode === 'sentence') {{
          document.body.classList.add('er-sentence');
        }} else {{
          document.body.classList.remove('er-sentence');
        }}
        annotator.setConfig(config);
        annotator.clearAll();
        annotator.annotateAll();
      }});
      signalParallelAnnotationReady();
      return true;
    }},
    destroy: function() {{
      if (_positionSaveTimer) clearTimeout(_positionSaveTimer);
      _savePosition(); // save on destroy
    }},
    generateCFI: generateCFI,
    generateEndCFI: generateEndCFI,
    resolveCFI: resolveCFI,
    resolveCfiRange: resolveCfiRange,
    showBookmarkIndicator: function(cfi) {{
      if (!bookmarkRuntime || !cfi) return;
      bookmarkRuntime.showBookmarkIndicator(cfi, container, container);
    }},
    getTextAtCfi: function(cfi, maxLen) {{
      if (!bookmarkRuntime || !cfi) return '';
      return bookmarkRuntime.getTextAtCfi(cfi, container, maxLen || 30);
    }}
  }};

  // ── Position saver: scroll-driven with debounce ──
  var _positionSaveTimer = null;
  var _lastSavedCfiJson = """";
  function _savePosition() {{
    if (!window.easyreadApi) return;
    try {{
      var cfi = generateCFI();
      var cfiJson = JSON.stringify(cfi);
      if (cfiJson === _lastSavedCfiJson) return;
      _lastSavedCfiJson = cfiJson;
      // Encode as CFI strings for persistence
      var startCfiStr = window.encodeCfiString ? window.encodeCfiString(cfi) : cfiJson;
      var endCfi = window.generateEndCFI ? window.generateEndCFI() : null;
      var endCfiStr = endCfi && window.encodeCfiString ? window.encodeCfiString(endCfi) : """";
      window.easyreadApi.invokeMethodAsync(""/EasyRead/api/putLastPosition"",
        JSON.stringify({{ cfi: startCfiStr, endCfi: endCfiStr }})).catch(function() {{}});
    }} catch(e) {{}}
  }}
  container.addEventListener('scroll', function() {{
    if (_positionSaveTimer) clearTimeout(_positionSaveTimer);
    _positionSaveTimer = setTimeout(_savePosition, 2000);
  }});
  document.addEventListener('visibilitychange', function() {{
    if (document.visibilityState === 'hidden') {{
      if (_positionSaveTimer) clearTimeout(_positionSaveTimer);
      _savePosition();
    }}
  }});
  window.addEventListener('beforeunload', function() {{
    if (_positionSaveTimer) clearTimeout(_positionSaveTimer);
    _savePosition();
  }});

  // ── Restore saved position ──
  var _savedCfiStr = ""{encodedCfi}"";
  if (_savedCfiStr) {{
    try {{
      // Try standard CFI string first (epubcfi(...)), then the backward-compatible JSON {{blockIndex, charOffset}} form
      if (_savedCfiStr.indexOf('epubcfi(') === 0 && window.decodeCfiString) {{
        var decoded = window.decodeCfiString(_savedCfiStr);
        if (decoded) resolveCFI(decoded);
      }} else {{
        var savedCfi = JSON.parse(_savedCfiStr);
        if (savedCfi && typeof savedCfi.blockIndex === 'number') {{
          resolveCFI(savedCfi);
        }}
      }}
    }} catch(e) {{}}
  }}

  // ── Scroll to end (prev chapter → last page) ──
  // Mark the container so host.js placeSnaps can scroll to end
  // AFTER endSpacer is placed (correct scrollWidth).
  if ({(scrollToEnd ? "true" : "false")}) {{
    var _ctr = document.getElementById('columnsContainer');
    if (_ctr) _ctr.dataset.scrollToEnd = 'true';
  }}
}})();
</script>
<script>
// Track current highlighted word element for toggle + scroll follow
var currentWordElem = null;

// Word click handler for the host-level annotation popup.
document.addEventListener('click', function(e) {{
  var target = e.target;
  if (!target || !target.nodeName) return;
  var tag = target.nodeName.toLowerCase();
  var wordElem;
  if (tag === 'ruby') {{
    wordElem = target;
  }} else if (tag === 'rt') {{
    wordElem = target.parentElement;
  }} else if (tag === 'span' && target.classList.contains('sw')) {{
    wordElem = target;
  }}

  // If currentWordElem lost .current class externally (e.g., after marking),
  // clear the stale reference so next click works as a fresh open.
  if (currentWordElem && !currentWordElem.classList.contains('current')) {{
    currentWordElem = null;
  }}

  // Remove previous highlight
  if (currentWordElem) {{
    currentWordElem.classList.remove('current');
  }}

  if (!wordElem) {{
    // Clicked blank area — clear highlight and dismiss popup
    if (currentWordElem) {{
      currentWordElem = null;
      if (window.easyreadApi) window.easyreadApi.invokeMethodAsync('menuHidden', '');
    }}
    return;
  }}

  // Toggle: clicking the same word again closes the popup
  if (wordElem === currentWordElem) {{
    currentWordElem = null;
    if (window.easyreadApi) window.easyreadApi.invokeMethodAsync('menuHidden', '');
    return;
  }}

  // Highlight current word
  wordElem.classList.add('current');
  currentWordElem = wordElem;

  var word = wordElem.firstChild ? wordElem.firstChild.nodeValue : wordElem.textContent;
  var refId = wordElem.getAttribute('refid') || '';
  var krank = wordElem.getAttribute('krank') || '';
  var rect = wordElem.getBoundingClientRect();
  var data = JSON.stringify({{
    word: (word || '').trim(),
    refId: refId,
    krank: krank,
    rect: {{ left: rect.left, top: rect.top, width: rect.width, height: rect.height,
            bottom: rect.bottom, right: rect.right }}
  }});
  if (window.easyreadApi) {{
    window.easyreadApi.invokeMethodAsync('wordClicked', data);
  }}
}});

// Scroll follow — move popup with word, dismiss when word leaves viewport
var scrollContainer = document.getElementById('columnsContainer');
if (scrollContainer) {{
  var scrollRafPending = false;
  scrollContainer.addEventListener('scroll', function() {{
    if (!currentWordElem || scrollRafPending) return;
    scrollRafPending = true;
    requestAnimationFrame(function() {{
      scrollRafPending = false;
      if (!currentWordElem) return;
      var rect = currentWordElem.getBoundingClientRect();
      var containerRect = scrollContainer.getBoundingClientRect();
      // Word scrolled out of viewport → close popup
      if (rect.bottom < containerRect.top || rect.top > containerRect.bottom) {{
        currentWordElem.classList.remove('current');
        currentWordElem = null;
        if (window.easyreadApi) window.easyreadApi.invokeMethodAsync('menuHidden', '');
        return;
      }}
      // Word still visible → send updated position
      var data = JSON.stringify({{
        rect: {{ left: rect.left, top: rect.top, width: rect.width,
                height: rect.height, bottom: rect.bottom, right: rect.right }}
      }});
      if (window.easyreadApi) window.easyreadApi.invokeMethodAsync('wordMoved', data);
    }});
  }}, {{ passive: true }});
}}
</script>
</body>
</html>";
    }

    // ── Theme CSS helpers ──

    private (string fg, string bg) GetThemeColors()
    {
        // An empty color pair means no color is applied.
        if (_styleSettings.Theme is null)
            return ("", "");

        // Auto returns empty here. ResolveIframeColorsAsync reads the host variables for auto
        // instead of calling this method.
        if (_styleSettings.Theme == "auto")
            return ("", "");

        // The key match is ordinal and case-sensitive. When keys are duplicated, the first preset
        // wins.
        var def = ThemePresets.FirstOrDefault(t =>
            string.Equals(t.Key, _styleSettings.Theme, StringComparison.Ordinal));
        // An unknown theme key falls back to no colors instead of throwing.
        if (def is null)
            return ("", "");

        // The inversion flag swaps to the preset's dark pair. For example, a preset with inversion
        // on yields (DarkFg, DarkBg).
        return _styleSettings.IsThemeInverted
            ? (def.DarkFg, def.DarkBg)
            : (def.LightFg, def.LightBg);
    }

    /// <summary>
    /// For auto mode, read theme colors from the host shell CSS vars at apply-time.
    /// </summary>
    private async Task<(string fg, string bg)> ResolveIframeColorsAsync()
    {
        // No theme selected means the frame gets empty color values.
        if (_styleSettings.Theme is null)
            return ("", "");

        // Auto is resolved at apply time. A host dark/light switch only reaches the frame after
        // the next style apply.
        if (_styleSettings.Theme == "auto")
        {
            // Auto mode: iframe follows host dark/light → reads shell CSS vars.
            var autoFg = await JsBridge.GetComputedCssVarAsync("--sx-colorNeutralForeground1");
            // The two variables are read one after the other, each in its own JS interop round
            // trip.
            var autoBg = await JsBridge.GetComputedCssVarAsync("--sx-colorNeutralBackground1");
            // The values are passed on as returned by the host, with no fallback when a variable
            // is unset.
            return (autoFg, autoBg);
        }

        // The remaining named themes go through the same preset lookup and inversion rule.
        return GetThemeColors();
    }

    /// <summary>
    /// Applies the same inversion rule as GetThemeColors to any supplied theme, without the null,
    /// auto or key checks. This lets a preset be shown before it is selected.
    /// </summary>
    private (string fg, string bg) GetPreviewColors(ThemeDef theme) =>
        _styleSettings.IsThemeInverted
            ? (theme.DarkFg, theme.DarkBg)
            : (theme.LightFg, theme.LightBg);

    /// <summary>
    /// Full CSS application: font-size, font-family, bold, text-align, theme,
    /// spacing, and column layout. Uses replaceable style elements for hot reload.
    /// </summary>
    private async Task ApplyAllStylesAsync()
    {
        // Font-size, font-family, bold, text-align → replaceable styles
        var fontSize = _styleSettings.FontSizeScale.HasValue
            ? $"{_styleSettings.FontSizeScale.Value}em" : "";
        // An unset font size, bold, justify or spacing becomes an empty string, so the frame
        // clears that property instead of keeping an old value.
        var fontFamily = GetResolvedFontFamilyCss();

        // This may call into JS when the theme is auto, so colors reflect the host at this moment.
        var (fg, bg) = await ResolveIframeColorsAsync();

        // Each entry pairs a property name with its value. All nine are sent in one batch, so a
        // single interop call updates every replaceable style.
        var cssProperties = new StyleEntry<string, string>[]
        {
            new("fontSize", fontSize),
            new("fontFamily", fontFamily),
            new("fontWeight", _styleSettings.IsBold ? "bold" : ""),
            new("textAlign", _styleSettings.IsJustified ? "justify" : ""),
            new("lineHeight", _styleSettings.LineHeight ?? ""),
            new("letterSpacing", _styleSettings.LetterSpacing ?? ""),
            new("wordSpacing", _styleSettings.WordSpacing ?? ""),
            new("color", fg),
            new("backgroundColor", bg)
        };

        // Unlike ApplyStylesBatchAsync, this applies immediately and does not wait for the frame
        // to be ready.
        await JsBridge.ApplyCssStylesBatchAsync(_frameId, cssProperties);

        // Only "1" and "2" give an explicit count. Null or any other value gives 0.
        var columnCount = _styleSettings.ColumnMode switch
        {
            "1" => 1, "2" => 2, _ => 0
        };
        // The divider is a faint gray rule. An empty string removes it.
        var columnBorder = _styleSettings.ShowColumnDivider
            ? "1px solid rgba(128,128,128,0.3)" : "";
        // Rem is converted at 16px per rem, and the cast truncates. The default of 3 gives 48px,
        // 2.5 gives 40, and 1.3 gives 20 (20.8 truncated).
        var gapPx = (int)((_styleSettings.ColumnGapRem ?? 3) * 16);
        // An unset minimum width is sent as 0.
        var minWidthPx = _styleSettings.MinColumnWidthRem.HasValue
            ? (int)(_styleSettings.MinColumnWidthRem.Value * 16) : 0;
        // Column layout is always applied here, even when no column setting was chosen.
        await JsBridge.SetColumnLayoutAsync(_frameId, columnCount, columnBorder, gapPx, minWidthPx);

        // Scroll mode is set last, after the font and column values that affect its geometry.
        await JsBridge.SetScrollModeAsync(_frameId, EffectiveScrollMode);
    }

    /// <summary>
    /// Batch-apply ALL style: font-size, theme colors, spacing, AND column layout.
    /// </summary>
    private async Task ApplyStylesBatchAsync()
    {
        // PHASE 1: Replaceable styles (font-size, colors, spacing) — safe anytime
        var fontSize = _styleSettings.FontSizeScale.HasValue
            ? $"{_styleSettings.FontSizeScale.Value}em" : "";
        // The values match ApplyAllStylesAsync. Only the delivery calls and the column condition
        // differ.
        var fontFamily = GetResolvedFontFamilyCss();

        // For auto, the colors come from the host variables read at this moment.
        var (fg, bg) = await ResolveIframeColorsAsync();

        // Empty strings clear any earlier value for unset settings.
        var cssProperties = new StyleEntry<string, string>[]
        {
            new("fontSize", fontSize),
            new("fontFamily", fontFamily),
            new("fontWeight", _styleSettings.IsBold ? "bold" : ""),
            new("textAlign", _styleSettings.IsJustified ? "justify" : ""),
            new("lineHeight", _styleSettings.LineHeight ?? ""),
            new("letterSpacing", _styleSettings.LetterSpacing ?? ""),
            new("wordSpacing", _styleSettings.WordSpacing ?? ""),
            new("color", fg),
            new("backgroundColor", bg)
        };

        // The WhenReady variant leaves the timing to the JS side, so this can run before the frame
        // has finished loading.
        await JsBridge.ApplyStylesWhenReadyAsync(_frameId, cssProperties);

        // PHASE 2: Column layout — ONLY when column-related settings are present
        var hasColumnSetting = _styleSettings.ColumnMode is not null
            || _styleSettings.ShowColumnDivider
            || _styleSettings.ColumnGapRem.HasValue
            || _styleSettings.MinColumnWidthRem.HasValue;
        // When every column setting is at its default, the frame's current column layout is left
        // untouched instead of being reset to 0 columns.
        if (hasColumnSetting)
        {
            // Same mapping as in ApplyAllStylesAsync: "1" gives 1, "2" gives 2, anything else
            // gives 0.
            var columnCount = _styleSettings.ColumnMode switch
            {
                "1" => 1, "2" => 2, _ => 0
            };
            // The divider is set only when ShowColumnDivider is true.
            var columnBorder = _styleSettings.ShowColumnDivider
                ? "1px solid rgba(128,128,128,0.3)" : "";
            // With the default of 3rem this is 48px, and the cast truncates fractions.
            var gapPx = (int)((_styleSettings.ColumnGapRem ?? 3) * 16);
            // An unset minimum width is sent as 0.
            var minWidthPx = _styleSettings.MinColumnWidthRem.HasValue
                ? (int)(_styleSettings.MinColumnWidthRem.Value * 16) : 0;
            // The column layout is also deferred until the frame is ready.
            await JsBridge.ApplyColumnLayoutWhenReadyAsync(
                _frameId, columnCount, columnBorder, gapPx, minWidthPx);
        }

        // Scroll mode is applied whether or not the column layout was sent.
        await JsBridge.SetScrollModeAsync(_frameId, EffectiveScrollMode);
    }

    /// <summary>
    /// Scroll to a chapter from the sidebar — always scrolls to chapter start,
    /// regardless of saved bookmark position.
    /// Uses _pendingSidebarTarget so the chapter is shown from its start
    /// instead of navigating to bookmarks.
    /// </summary>
    private async Task HandleSidebarJumpToChapter(int chapterIndex)
    {
        // Pending bookmark and paged navigations are dropped so neither overrides the jump to the
        // chapter's start.
        ClearPendingBookmarkNavigation();
        _pendingPagedNavigation = null;
        ChapterIndex = chapterIndex;
        // After the reload, this target makes the view start at the top of the chapter instead of
        // at a bookmark.
        _pendingSidebarTarget = chapterIndex; // scroll to 0 after reload
        _isCurrentPageBookmarked = false;
        _viewportStartCfi = null;
        _viewportEndCfi = null;
        _viewportBookmarks = null;
        // The viewport CFIs are cleared so bookmark visibility is worked out again for the new
        // chapter.
        _viewportCfiInitialized = false;
        _bookmarkStateNotified = false;
        _previousViewportCfis = new();
        // The bookmark-off event is not awaited.
        _ = OnBookmarkStateChanged.InvokeAsync(false);
        // Bumping the generation makes IsChapterPaginationReady report the active chapter as not
        // ready until it is paginated for this load.
        _loadGeneration++;
        // A previous jump's load is cancelled before its source is disposed. With rapid clicks,
        // only the latest load keeps a live token.
        _chapterJumpCts?.Cancel();
        _chapterJumpCts?.Dispose();
        _chapterJumpCts = new CancellationTokenSource();
        var token = _chapterJumpCts.Token;
        // Fire-and-forget: chapter content loads in background so the sidebar
        // panel can close immediately.
        _ = LoadChapterContentAsync(chapterIndex, token);
        // The chapter-changed callback fires once the load has started, not once it has finished.
        if (OnChapterChanged.HasDelegate)
            await OnChapterChanged.InvokeAsync(chapterIndex);
    }

    /// <summary>
    /// Returns true only when the bookmark is in the current chapter and already visible, so no
    /// navigation is needed. False tells the caller to navigate.
    /// </summary>
    private async Task<bool> TryCueVisibleSidebarBookmarkAsync(ReaderBookmarkJumpRequest bookmark)
    {
        // A missing book ID, a different chapter or a missing bookmark ID means it cannot be cued
        // in place.
        if (string.IsNullOrWhiteSpace(BookId)
            || bookmark.ChapterIndex != ChapterIndex
            || string.IsNullOrWhiteSpace(bookmark.BookmarkId))
            return false;

        // Uses the sidebar's tracked viewport IDs first. This is cheap and needs no JS.
        var trackedVisible = SidebarState.GetViewportBookmarkIds(BookId).Contains(bookmark.BookmarkId);
        var domVisible = false;
        // The DOM check runs only when the tracked set misses and the bookmark has a CFI.
        if (!trackedVisible && !string.IsNullOrWhiteSpace(bookmark.Cfi))
            domVisible = await IsBookmarkDefinitelyVisibleAsync(bookmark.Cfi);

        if (!trackedVisible && !domVisible)
            return false;

        // The bookmark is marked active and its pending navigation cleared before the notice
        // refresh, so the notice reflects the cue.
        SidebarState.SetActiveBookmarkId(BookId, bookmark.BookmarkId);
        ClearPendingBookmarkNavigation(bookmark.BookmarkId);
        await RefreshNavigationNoticeAsync();
        // The panel closes before the cue, so the indicator shows in an unobstructed view.
        ActivePanel = ReaderPanel.None;
        await CueBookmarkAfterNavigationAsync(bookmark.Cfi);
        return true;
    }

    /// <summary>
    /// Exceptions are logged to stderr and not rethrown, so the returned task always completes
    /// successfully.
    /// </summary>
    private Task HandleSidebarJumpToBookmark(ReaderBookmarkJumpRequest bookmark)
    {
        // Dispatch to Blazor's component renderer (synchronization context).
        return InvokeAsync(async () =>
        {
            try
            {
                // A bookmark already on screen is only cued, and the page is not moved.
                if (await TryCueVisibleSidebarBookmarkAsync(bookmark))
                    return;

                // The panel is closed before the jump starts.
                ActivePanel = ReaderPanel.None;
                await JumpToBookmarkAsync(bookmark);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[JumpToBookmark] {ex}");
            }
        });
    }

    /// <summary>
    /// Has no try/catch, so a failure in DeleteBookmarkAsync faults the returned task.
    /// </summary>
    private Task HandleSidebarDeleteBookmark(string bookmarkId)
    {
        // Dispatch to Blazor's component renderer so async continuation stays on
        // the renderer thread.
        return InvokeAsync(() => DeleteBookmarkAsync(bookmarkId));
    }

    /// <summary>
    /// Maps a CFI to a 1-based page in the current chapter using stored pagination. Returns false
    /// when there is no data, no CFI, or no pages for the chapter.
    /// </summary>
    private bool TryGetBookmarkTargetPage(string cfi, out int targetPage)
    {
        targetPage = 0;
        if (_paginationData is null || string.IsNullOrWhiteSpace(cfi))
            return false;
        if (!_paginationData.ChapterRanges.TryGetValue(ChapterIndex, out var range))
            return false;
        if (range.Count <= 0)
            return false;

        var chapterCfis = new List<string>(range.Count);
        // The chapter's page-start CFIs are the slice [StartIndex, StartIndex + Count) of AllCfis.
        // The slice is cut short if AllCfis is shorter.
        for (var i = range.StartIndex; i < range.StartIndex + range.Count && i < _paginationData.AllCfis.Count; i++)
            chapterCfis.Add(_paginationData.AllCfis[i]);

        // The 0-based index becomes 1-based and is clamped to [1, Count]. With 10 pages, index 3
        // gives page 4, and -1 gives page 1.
        targetPage = Math.Clamp(FindContainingPageIndex(chapterCfis, cfi) + 1, 1, range.Count);
        return true;
    }

    /// <summary>
    /// Returns 0 when the page cannot be determined. Callers treat 0 as unknown.
    /// </summary>
    private async Task<int> TryGetPreciseBookmarkTargetPageAsync(string cfi)
    {
        if (string.IsNullOrWhiteSpace(cfi))
            return 0;

        // Page numbers only exist in the two paged modes.
        if (EffectiveScrollMode is not ("h-paged" or "v-paged"))
            return 0;

        // If the navigation target CFI is already inside the currently visible viewport,
        // prefer the host's authoritative page number over a fresh measurement.
        if (_chapterPage > 0 && IsCfiWithinViewportRange(cfi))
            return _chapterPage;

        try
        {
            // A live measurement inside the frame.
            var targetPage = await JsBridge.GetBookmarkTargetPageAsync(_frameId, cfi);
            // A negative result is reported as 0, meaning unknown.
            return Math.Max(0, targetPage);
        }
        catch
        {
            // Any interop failure also means unknown, so navigation falls back instead of
            // throwing.
            return 0;
        }
    }

    private bool IsCfiWithinViewportRange(string cfi)
    {
        // Without both viewport bounds, nothing counts as visible.
        if (string.IsNullOrWhiteSpace(cfi)
            || string.IsNullOrWhiteSpace(_viewportStartCfi)
            || string.IsNullOrWhiteSpace(_viewportEndCfi))
            return false;

        // The check is inclusive at both ends, using CfiFragment's ordering of CFI strings.
        return CfiFragment.CompareStrings(cfi, _viewportStartCfi) >= 0
            && CfiFragment.CompareStrings(cfi, _viewportEndCfi) <= 0;
    }

    /// <summary>
    /// Returns true when the chapter's page layout is authoritative for page-based navigation.
    /// In paged modes we must not jump to the "last page" until the target chapter has been
    /// measured against the current iframe geometry.
    /// </summary>
    private bool IsChapterPaginationReady(int chapterIndex)
    {
        // Scroll modes do not depend on page layout, so they are always ready.
        if (EffectiveScrollMode is not ("h-paged" or "v-paged"))
            return true;

        if (_paginationData is null)
            return false;

        // A missing range or a range of zero pages means the chapter has not been measured.
        if (!_paginationData.ChapterRanges.TryGetValue(chapterIndex, out var range) || range.Count <= 0)
            return false;

        // The active chapter is only ready once it was paginated for the current load.
        if (chapterIndex == ChapterIndex && _currentChapterPaginationGeneration != _loadGeneration)
            return false;

        return true;
    }

    /// <summary>
    /// Returns 0 when the page count is unknown.
    /// </summary>
    private int GetKnownChapterPageCount(int chapterIndex)
    {
        // The live count for the active chapter is used before stored pagination.
        if (chapterIndex == ChapterIndex && _chapterTotalPages > 0)
            return _chapterTotalPages;

        if (_paginationData is not null
            && _paginationData.ChapterRanges.TryGetValue(chapterIndex, out var range)
            && range.Count > 0)
        {
            // Stored ranges cover chapters other than the active one.
            return range.Count;
        }

        return 0;
    }

    /// <summary>
    /// Asks background pagination to measure the chapter next, then refreshes the notice so the
    /// user sees that navigation is waiting.
    /// </summary>
    private async Task NotifyPaginationPendingAsync(int chapterIndex)
    {
        // The prioritise request is only sent once the background queue has started.
        if (_backgroundPaginationStarted)
        {
            try
            {
                await JsBridge.PrioritizeBackgroundChapterAsync(chapterIndex);
            }
            catch
            {
                // Best-effort: the queue may already be idle or the page may be between loads.
            }
        }

        // Runs even when the prioritise request failed.
        await RefreshNavigationNoticeAsync();
    }

    /// <summary>
    /// Returns true when the jump is deferred until the target chapter is paginated. False means
    /// the caller should navigate now.
    /// </summary>
    private async Task<bool> TryQueuePagedChapterNavigationAsync(int targetChapter, double chapterFraction)
    {
        if (EffectiveScrollMode is not ("h-paged" or "v-paged"))
            return false;
        // Deferral applies only to a different chapter while the book page is shown.
        if (!_showBookPage || targetChapter == ChapterIndex)
            return false;
        // Once the target is measured, there is nothing to wait for.
        if (IsChapterPaginationReady(targetChapter))
            return false;

        // Only one navigation is pending at a time, and a newer request overwrites it. The
        // fraction is clamped to [0, 1], so 1.2 becomes 1 (the chapter's end).
        _pendingPagedNavigation = new PendingPagedNavigation(
            ChapterIndex: targetChapter,
            ChapterFraction: Math.Clamp(chapterFraction, 0, 1));
        // The caller gets true only after the chapter is prioritised and the notice is refreshed.
        await NotifyPaginationPendingAsync(targetChapter);
        return true;
    }
}
