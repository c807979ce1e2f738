/* NxReader host script. Include it in the host page:
 *   <script src="_content/NxReader.EzReader/ezreader/js/host.js"></script>
 * Defines window.easyreadHost, window.nxReaderInterop and window.contentViewBridge for NxReaderView.
 * Per-frame state is keyed by the iframe id; the theme watch and background pagination are global. */
(function () {
  'use strict';
  var frames = new Map();
  var lang = { source: null, target: null };
  var MODES = ['h-paged', 'h-continuous', 'v-paged', 'v-continuous'];
  var DEFAULT_MIN_COL = 288; // 18rem

  function noop() {}
  function sleep(ms) { return new Promise(function (r) { setTimeout(r, ms); }); }
  function nextFrame() { return new Promise(function (r) { requestAnimationFrame(function () { r(); }); setTimeout(r, 50); }); }
  function clamp(v, a, b) { return Math.max(a, Math.min(b, v)); }
  async function until(test, ms) {
    for (var t0 = Date.now(); Date.now() - t0 < ms; await sleep(10)) { var v = test(); if (v) return v; }
    return null;
  }
  function pick(o, names) { // first of names (lower case) present in o, any key case
    if (!o || typeof o !== 'object') return undefined;
    var low = {};
    Object.keys(o).forEach(function (k) { low[k.toLowerCase()] = o[k]; });
    for (var i = 0; i < names.length; i++) if (low[names[i]] !== undefined) return low[names[i]];
    return undefined;
  }
  function parse(json) { try { return JSON.parse(json); } catch (e) { return null; } }

  function st(id) {
    var s = frames.get(id);
    if (!s) {
      s = {
        id: id, ref: null, gen: 0, ready: false, watch: false, styles: {}, mode: 'h-paged',
        cols: { count: 0, rule: '', gap: 48, minW: 0 }, chapter: 0, sure: false, er: null, auto: false, session: null
      };
      frames.set(id, s);
    }
    return s;
  }
  function live(id) {
    var s = frames.get(id);
    if (!s || !s.ready || !s.doc || !s.doc.defaultView) return null;
    if (s.lt || s.c.clientWidth !== s.lw || s.c.clientHeight !== s.lh) relayout(s); // resized, not yet re-laid out
    return s;
  }
  function R(s) { return s.win.ContentViewBookmarkRuntime; }
  function cvOf(s) { var v = s.win && s.win.__contentView; return v && typeof v === 'object' ? v : null; }
  function isH(s) { return s.mode.charAt(0) === 'h'; }
  function isPaged(s) { return s.mode === 'h-paged' || s.mode === 'v-paged'; }
  function invoke(s, name) {
    var args = [].slice.call(arguments, 1);
    return s.ref ? s.ref.invokeMethodAsync.apply(s.ref, args).catch(noop) : Promise.resolve();
  }
  function api(s, url, data) {
    if (!s || !s.ref) return Promise.resolve('false');
    return s.ref.invokeMethodAsync('HandleEasyReadApi', url, data || '').catch(function () { return 'false'; });
  }
  function setChapter(s, ci, sure) {
    s.chapter = ci;
    if (sure) s.sure = true;
    if (s.win) s.win._chapterIndex = ci;
  }

  // ---------------------------------------------------------------- layout
  function minCol(s) { return s.cols.minW > 0 ? s.cols.minW : DEFAULT_MIN_COL; }

  // Applies the scroll mode and columns, places the page snap markers (the last one is the end
  // spacer), then shows `keep` (a CFI object; true = the current anchor) or the chapter end.
  function layout(s, keep) {
    var c = s.c, doc = s.doc, html = doc.documentElement, cs = c.style, h = isH(s), rt = R(s);
    if (keep === true) keep = s.anchor || rt.generateCFI(c);
    c.querySelectorAll('.nx-snap').forEach(function (e) { e.remove(); });
    MODES.forEach(function (m) { html.classList.remove('nx-' + m); });
    html.classList.remove('nx-h', 'nx-v');
    html.classList.add(h ? 'nx-h' : 'nx-v', 'nx-' + s.mode);
    s.lw = c.clientWidth; s.lh = c.clientHeight;
    if (!s.lw || !s.lh) { s.pages = 1; return; } // hidden frame: the resize observer re-lays out
    if (h) {
      // Side paddings of gap/2 make one page (all visible columns + gap) exactly one client width.
      var W = c.clientWidth, gap = s.cols.gap, n = s.cols.count || Math.max(1, Math.floor(W / (minCol(s) + gap)));
      cs.paddingLeft = cs.paddingRight = gap / 2 + 'px';
      cs.columnCount = n; cs.columnGap = gap + 'px'; cs.columnRule = s.cols.rule;
      var ccs = s.win.getComputedStyle(c);
      cs.setProperty('--nx-col-h', (c.clientHeight - parseFloat(ccs.paddingTop) - parseFloat(ccs.paddingBottom)) + 'px');
    } else {
      cs.paddingLeft = cs.paddingRight = cs.columnCount = cs.columnGap = cs.columnRule = '';
      cs.removeProperty('--nx-col-h');
    }
    var stride = (h ? c.clientWidth : c.clientHeight) || 1, size = h ? c.scrollWidth : c.scrollHeight;
    var pages = Math.max(1, Math.ceil((size - 2) / stride));
    if (s.mode !== 'v-continuous') {
      var frag = doc.createDocumentFragment();
      for (var p = 0; p < pages; p++) {
        var m = doc.createElement('div');
        m.className = 'nx-ins nx-snap';
        m.style.cssText = h ? 'top:0;height:1px;left:' + p * stride + 'px;width:' + stride + 'px'
          : 'left:0;width:1px;top:' + p * stride + 'px;height:' + stride + 'px';
        frag.appendChild(m);
      }
      c.appendChild(frag);
    }
    s.pages = pages;
    if (c.dataset.scrollToEnd === 'true') { // prev chapter opened at its end (srcdoc flag)
      delete c.dataset.scrollToEnd;
      scrollPos(s, 1e9, false);
      s.anchor = null;
    } else if (keep) rt.resolveCFI(keep, c, c, false);
  }

  function relayout(s) { if (s.ready) { clearTimeout(s.lt); s.lt = 0; layout(s, true); queueReport(s, 0); } }
  function relayoutSoon(s) {
    if (!s.ready) return;
    clearTimeout(s.lt);
    s.lt = setTimeout(function () { relayout(s); }, 80);
  }
  // Runs a DOM change that alters the layout, keeping the reading position.
  function mutate(s, fn) {
    var keep = s.anchor || R(s).generateCFI(s.c);
    fn();
    layout(s, keep);
    queueReport(s, 0);
  }

  function scrollPos(s, pos, smooth) {
    var c = s.c, h = isH(s), max = h ? c.scrollWidth - c.clientWidth : c.scrollHeight - c.clientHeight;
    var o = { behavior: smooth ? 'smooth' : 'instant' };
    o[h ? 'left' : 'top'] = clamp(pos, 0, Math.max(0, max));
    c.scrollTo(o);
  }

  function where(s) {
    var c = s.c, h = isH(s), stride = (h ? c.clientWidth : c.clientHeight) || 1, pos = h ? c.scrollLeft : c.scrollTop;
    var max = Math.max(0, h ? c.scrollWidth - c.clientWidth : c.scrollHeight - c.clientHeight), total = s.pages || 1;
    var page = pos >= max - 1 ? total
      : s.mode === 'v-continuous' ? Math.floor((pos + 1) / stride) + 1 : Math.round(pos / stride) + 1;
    return { page: clamp(page, 1, total), total: total, pos: pos, max: max, stride: stride };
  }

  function applyStyles(s) {
    var style = s.doc.documentElement.style, changed = false;
    Object.keys(s.styles).forEach(function (k) {
      if (s.applied[k] === s.styles[k]) return;
      style[k] = s.styles[k]; // "" removes the property, also the one the srcdoc put on <html>
      s.applied[k] = s.styles[k];
      changed = true;
    });
    return changed;
  }
  function setStyles(frameId, list) {
    var s = st(frameId);
    (Array.isArray(list) ? list : []).forEach(function (e) {
      var k = Array.isArray(e) ? e[0] : e && (e.key !== undefined ? e.key : e.Key);
      var v = Array.isArray(e) ? e[1] : e && (e.value !== undefined ? e.value : e.Value);
      if (typeof k !== 'string') return;
      v = v == null ? '' : String(v);
      s.styles[k] = k === 'fontSize' ? v.replace(',', '.') : v; // culture-formatted "1,2em"
    });
    if (s.ready && applyStyles(s)) relayout(s);
  }
  function setColumns(frameId, count, rule, gap, minW) {
    var s = st(frameId), cols = { count: clamp(count | 0, 0, 2), rule: rule || '', gap: gap > 0 ? gap : 48, minW: minW > 0 ? minW : 0 };
    if (JSON.stringify(cols) === JSON.stringify(s.cols)) return;
    s.cols = cols;
    relayout(s);
  }

  // ---------------------------------------------------------------- position reports
  function report(s) {
    clearTimeout(s.rt);
    s.rtNav = false;
    if (!s.watch || !live(s.id) || !s.ref) return;
    if (s.busy) { s.again = true; return; }
    var rt = R(s), c = s.c, w = where(s), start = rt.generateCFI(c);
    // The anchor is the position kept across re-layouts; in paged modes it stays while still on the page.
    var ap = isPaged(s) && s.anchor ? rt.posOf(c, s.anchor) : null;
    if (ap == null || ap < w.pos || ap >= w.pos + w.stride) s.anchor = start;
    var a = s.win.encodeCfiString(start), b = s.win.encodeCfiString(rt.generateEndCFI(c));
    var f = isH(s) ? -1 : w.max > 0 ? Math.min(1, w.pos / w.max) : 0;
    var key = [w.page, w.total, a, b, f].join('|'), now = Date.now();
    if (key === s.lastKey && now - s.lastAt < 250) return;
    s.lastKey = key; s.lastAt = now; s.busy = true;
    invoke(s, 'OnPagePositionChanged', w.page, w.total, a, b, f).then(function () {
      s.busy = false;
      if (s.again) { s.again = false; report(s); }
    });
  }
  // ms = 0 after a navigation or re-layout; scrolling (ms > 0) debounces but never delays that report.
  function queueReport(s, ms) {
    if (s.rtNav && ms) return;
    clearTimeout(s.rt);
    s.rtNav = !ms;
    s.rt = setTimeout(function () { report(s); }, ms);
  }

  // ---------------------------------------------------------------- input in the frame
  function boundary(s, dir) {
    var now = Date.now();
    if (now - (s.lastBoundary || 0) < 1500) return;
    s.lastBoundary = now;
    hidePopup(true);
    invoke(s, 'OnBoundarySwipe', dir);
  }
  function turn(s, dir) {
    var w = where(s);
    if (dir > 0 ? w.pos >= w.max - 1 : w.pos <= 1) return boundary(s, dir > 0 ? 'next' : 'prev');
    scrollPos(s, s.mode === 'v-continuous' ? w.pos + dir * w.stride : (w.page - 1 + dir) * w.stride, true);
  }
  function onKey(s, e) {
    if (e.defaultPrevented || e.altKey || e.ctrlKey || e.metaKey) return;
    var k = e.key, dir = 0, vp = s.mode === 'v-paged';
    if (k === 'ArrowRight' || k === 'PageDown' || (k === ' ' && !e.shiftKey) || (vp && k === 'ArrowDown')) dir = 1;
    else if (k === 'ArrowLeft' || k === 'PageUp' || (k === ' ' && e.shiftKey) || (vp && k === 'ArrowUp')) dir = -1;
    else if (k === 'Escape') hidePopup(true);
    if (!dir) return;
    e.preventDefault();
    turn(s, dir);
  }
  // One page per wheel gesture in paged modes; a gesture that starts at an edge crosses the chapter.
  function onWheel(s, e) {
    if (e.ctrlKey) return;
    var w = where(s), d = Math.abs(e.deltaX) > Math.abs(e.deltaY) ? e.deltaX : e.deltaY;
    d *= e.deltaMode === 1 ? 16 : e.deltaMode === 2 ? w.stride : 1;
    if (!d) return;
    var now = e.timeStamp || Date.now();
    if (now - (s.wLast || 0) > 250) { s.wAcc = 0; s.wDone = false; s.wEdge = d > 0 ? w.pos >= w.max - 1 : w.pos <= 1; }
    s.wLast = now;
    s.wAcc += d;
    if (isPaged(s)) {
      e.preventDefault();
      if (!s.wDone && Math.abs(s.wAcc) >= 30) { s.wDone = true; turn(s, s.wAcc > 0 ? 1 : -1); }
      return;
    }
    if (isH(s)) { e.preventDefault(); s.c.scrollLeft += d; }
    if (s.wEdge && !s.wDone && Math.abs(s.wAcc) >= 60) { s.wDone = true; boundary(s, d > 0 ? 'next' : 'prev'); }
  }

  function hook(s, doc) {
    var c = s.c, win = s.win, cur = function () { return s.doc === doc; };
    c.addEventListener('scroll', function () { if (cur()) queueReport(s, 150); }, { passive: true });
    doc.addEventListener('keydown', function (e) { if (cur()) onKey(s, e); });
    doc.addEventListener('wheel', function (e) { if (cur()) onWheel(s, e); }, { passive: false });
    doc.addEventListener('touchstart', function (e) {
      if (!cur() || e.touches.length !== 1) return;
      var t = e.touches[0], w = where(s);
      s.touch = { x: t.clientX, y: t.clientY, start: w.pos <= 1, end: w.pos >= w.max - 1 };
    }, { passive: true });
    doc.addEventListener('touchend', function (e) {
      var T = s.touch, t = e.changedTouches[0];
      s.touch = null;
      if (!cur() || !T || !t) return;
      var dx = t.clientX - T.x, dy = t.clientY - T.y, d = isH(s) ? dx : dy, o = isH(s) ? dy : dx;
      if (Math.abs(d) < 50 || Math.abs(d) < Math.abs(o) * 1.5) return;
      if (d < 0 && T.end) boundary(s, 'next');
      else if (d > 0 && T.start) boundary(s, 'prev');
    }, { passive: true });
    var media = function (e) { if (cur() && /^(img|image)$/i.test(e.target.tagName || '')) relayoutSoon(s); };
    doc.addEventListener('load', media, true);
    doc.addEventListener('error', media, true);
    win.addEventListener('nx-relayout', function (e) { if (cur() && s.ready) { layout(s, e.detail || true); queueReport(s, 0); } });
    new win.ResizeObserver(function () { if (cur()) relayoutSoon(s); }).observe(c, { box: 'border-box' });
    if (doc.fonts) doc.fonts.addEventListener('loadingdone', function () { if (cur()) relayoutSoon(s); });
  }

  // ---------------------------------------------------------------- documents
  // The chapter index is not sent to the frame: take it from the saved CFI in the srcdoc;
  // no CFI means chapter 0, unless the previous chapter is opened at its end.
  function inferChapter(s, html) {
    var m = /var _savedCfiStr = "((?:[^"\\]|\\.)*)";/.exec(html), saved = m ? parse('"' + m[1] + '"') || '' : '';
    var spine = /^epubcfi\(\/6\/(\d+)/.exec(saved);
    s.saved = saved;
    if (spine) setChapter(s, Math.max(0, (spine[1] >> 1) - 1));
    else if (!saved) setChapter(s, /if \(true\) \{\s*var _ctr/.test(html) ? Math.max(0, s.chapter - 1) : 0);
    s.sure = false;
  }

  function contentReady(s) {
    clearTimeout(s.crTimer);
    if (s.cr || !s.ready) return;
    s.cr = true;
    invoke(s, 'OnContentReady');
  }

  async function attach(s, f, doc, gen) {
    s.iframe = f; s.doc = doc; s.win = doc.defaultView; s.c = doc.getElementById('columnsContainer');
    s.anchor = null; s.applied = {}; s.pages = 1; s.cr = false; s.lastKey = null;
    s.win._chapterIndex = s.chapter;
    applyStyles(s);
    hook(s, doc);
    try { await Promise.race([doc.fonts.ready, sleep(1000)]); } catch (e) { /* no font loading API */ }
    if (gen !== s.gen) return;
    if (s.er && s.er.on) applyEr(s, false);
    // Lay out around the srcdoc's saved position (re-reading it from the default vertical layout drifts).
    layout(s, (s.saved && (s.win.decodeCfiString(s.saved) || parse(s.saved))) || true);
    s.ready = true;
    await nextFrame();
    if (gen !== s.gen) return;
    doc.documentElement.classList.add('nx-ready');
    report(s);
    // In parallel mode OnContentReady follows rebuildParallelContent.
    if (s.er && s.er.on && s.er.mode === 3) s.crTimer = setTimeout(function () { if (gen === s.gen) contentReady(s); }, 3000);
    else contentReady(s);
  }

  // ---------------------------------------------------------------- easy-read
  function applyEr(s, relayoutAfter) {
    var v = cvOf(s);
    if (!v) return;
    var e = s.er || {}, mode = !e.on ? 'none' : e.mode === 2 ? 'sentence' : e.mode === 3 ? 'parallel' : 'word';
    var cfg = { mode: mode, words: !!e.words, lookUp: e.lookUp || undefined, lang: lang.source || undefined, targetLang: lang.target || undefined };
    s.win._parallelMode = mode === 'parallel';
    var run = function () { v.setAnnotation(cfg); v.enableAutoAnnotation(mode !== 'none' && s.auto); };
    if (pop.s === s) hidePopup(true);
    if (relayoutAfter) mutate(s, run); else run();
  }
  // Translations keyed "p{block}" / "p{block}s{sentence}"; other keys are matched by their source text.
  function pushTranslations(s, map, texts) {
    var v = s && s.ready && cvOf(s), A = v && s.win.Annotator && s.win.Annotator.instance;
    if (!A || !map || typeof map !== 'object') return;
    var out = {};
    Object.keys(map).forEach(function (id) {
      var key = /^p\d+(s\d+)?$/.test(id) ? id : texts && texts[id] ? A.idForText(texts[id]) : null;
      if (key) out[key] = map[id];
    });
    mutate(s, function () { v.updateTranslations(null, out); });
  }

  // ---------------------------------------------------------------- word popup (host page)
  var pop = { el: null, s: null, d: null, gen: 0, inBook: false };
  var POP_CSS = '.nxr-pop{position:fixed;z-index:2147483000;box-sizing:border-box;min-width:220px;max-width:min(340px,calc(100vw - 16px));' +
    'padding:10px 12px;border-radius:10px;border:1px solid rgba(128,128,128,.35);box-shadow:0 8px 28px rgba(0,0,0,.25);' +
    'background:var(--sx-colorNeutralBackground1,#fff);color:var(--sx-colorNeutralForeground1,#1f2937);font:14px/1.45 system-ui,sans-serif}' +
    '.nxr-pop[hidden]{display:none}.nxr-pop-h{display:flex;align-items:baseline;gap:8px}.nxr-pop-w{font-size:17px}' +
    '.nxr-pop-ph{flex:1;opacity:.65}.nxr-pop-g{margin-top:4px;font-weight:600}.nxr-pop-g:empty{display:none}' +
    '.nxr-pop-b{margin-top:4px;max-height:180px;overflow:auto}.nxr-pop-b ul{margin:0;padding-left:18px}' +
    '.nxr-pop-q,.nxr-pop-a{display:flex;flex-wrap:wrap;gap:6px;margin-top:8px}.nxr-pop-q:empty{display:none}' +
    '.nxr-pop button{border:1px solid rgba(128,128,128,.4);background:transparent;color:inherit;border-radius:6px;padding:3px 9px;cursor:pointer;font:inherit}' +
    '.nxr-pop button.nxr-x{border:0;padding:0 2px;font-size:18px;line-height:1;opacity:.6}' +
    '.nxr-pop button.nxr-ok{border-color:#16a34a;color:#16a34a}.nxr-pop button.nxr-bad{border-color:#dc2626;color:#dc2626}';

  function popup() {
    if (pop.el) return pop.el;
    var css = document.createElement('style');
    css.textContent = POP_CSS;
    document.head.appendChild(css);
    var el = pop.el = document.createElement('div');
    el.className = 'nxr-pop'; el.hidden = true; el.setAttribute('role', 'dialog');
    el.innerHTML = '<div class="nxr-pop-h"><b class="nxr-pop-w"></b><span class="nxr-pop-ph"></span>' +
      '<button class="nxr-x" data-a="close" title="Close" aria-label="Close">\u00d7</button></div>' +
      '<div class="nxr-pop-g"></div><div class="nxr-pop-b"></div><div class="nxr-pop-q"></div>' +
      '<div class="nxr-pop-a"><button data-a="speak" title="Speak">\ud83d\udd0a</button>' +
      '<button data-a="known" title="Mark as known">\u2713 Known</button><button data-a="book"></button></div>';
    el.addEventListener('click', onPopClick);
    document.body.appendChild(el);
    document.addEventListener('pointerdown', function (e) { if (!el.hidden && !el.contains(e.target)) hidePopup(true); }, true);
    document.addEventListener('keydown', function (e) { if (e.key === 'Escape') hidePopup(true); });
    return el;
  }
  function part(cls) { return pop.el.querySelector('.' + cls); }
  function bookLabel() {
    var b = pop.el.querySelector('[data-a="book"]');
    b.textContent = pop.inBook ? '\u2605 Wordbook' : '\u2606 Wordbook';
    b.title = pop.inBook ? 'Remove from wordbook' : 'Add to wordbook';
  }
  function hidePopup(clearWord) {
    if (!pop.el || pop.el.hidden) return;
    pop.el.hidden = true;
    pop.gen++;
    if (clearWord && pop.s && pop.s.doc) pop.s.doc.querySelectorAll('.current').forEach(function (e) { e.classList.remove('current'); });
    pop.s = null;
  }
  // r: the word rect relative to the frame viewport.
  function place(r) {
    var s = pop.s, el = pop.el;
    if (!s || !r) return;
    var fr = s.iframe.getBoundingClientRect();
    if (r.right < 0 || r.left > fr.width || r.bottom < 0 || r.top > fr.height) return hidePopup(true);
    var pw = el.offsetWidth, ph = el.offsetHeight, vw = window.innerWidth, vh = window.innerHeight;
    var below = fr.top + r.bottom + 8, above = fr.top + r.top - ph - 8;
    el.style.left = clamp(fr.left + r.left + r.width / 2 - pw / 2, 8, vw - pw - 8) + 'px';
    el.style.top = clamp(below + ph <= vh - 8 || above < 8 ? below : above, 8, Math.max(8, vh - ph - 8)) + 'px';
  }
  function showWord(s, json) {
    var d = parse(json);
    if (!d || !d.word) return;
    var el = popup(), gen = ++pop.gen, w = s.doc && s.doc.querySelector('.current'), rt = w && w.querySelector('rt');
    pop.s = s; pop.d = d; pop.inBook = false;
    part('nxr-pop-w').textContent = d.word;
    part('nxr-pop-ph').textContent = '';
    part('nxr-pop-g').textContent = rt ? rt.textContent : '';
    part('nxr-pop-b').textContent = '\u2026';
    part('nxr-pop-q').textContent = '';
    bookLabel();
    el.hidden = false;
    place(d.rect);
    api(s, '/EasyRead/api/getWord', JSON.stringify({ word: d.word, wordLang: lang.source || undefined })).then(function (res) {
      if (gen !== pop.gen) return;
      renderEntry(parse(res));
      place(pop.d.rect);
    });
  }
  // The dictionary result comes from a plugin (PascalCase); show what looks like an entry.
  function renderEntry(o) {
    var body = part('nxr-pop-b'), quiz = part('nxr-pop-q'), lines = [];
    body.textContent = '';
    if (o && typeof o === 'object') {
      var ph = pick(o, ['phonetic', 'pronunciation', 'ipa', 'phonetics']);
      if (typeof ph === 'string') part('nxr-pop-ph').textContent = ph;
      var list = pick(o, ['definitions', 'meanings', 'senses', 'translations', 'entries', 'explains']);
      if (!Array.isArray(list)) list = [list !== undefined ? list : pick(o, ['translation', 'definition', 'meaning', 'gloss', 'text', 'summary'])];
      list.forEach(function (x) {
        var t = typeof x === 'string' ? x : x && typeof x === 'object'
          ? Object.keys(x).map(function (k) { return x[k]; }).filter(function (v) { return typeof v === 'string' && v; }).join(' \u2014 ') : '';
        if (t) lines.push(t);
      });
      var inBook = pick(o, ['inwordbook', 'isinwordbook', 'saved']);
      if (typeof inBook === 'boolean') { pop.inBook = inBook; bookLabel(); }
      var choices = pick(o, ['choices', 'options', 'quiz']);
      if (choices && !Array.isArray(choices)) choices = pick(choices, ['choices', 'options']);
      (Array.isArray(choices) ? choices : []).forEach(function (x) {
        var t = typeof x === 'string' ? x : pick(x, ['text', 'value', 'answer', 'label']);
        if (typeof t !== 'string' || !t) return;
        var b = document.createElement('button');
        b.setAttribute('data-a', 'answer'); b.setAttribute('data-v', t); b.textContent = t;
        quiz.appendChild(b);
      });
    }
    if (lines.length) {
      var ul = document.createElement('ul');
      lines.slice(0, 12).forEach(function (t) { var li = document.createElement('li'); li.textContent = t; ul.appendChild(li); });
      body.appendChild(ul);
    } else if (!part('nxr-pop-g').textContent) body.textContent = 'No dictionary entry.';
  }
  function onPopClick(e) {
    var b = e.target.closest('button'), s = pop.s, d = pop.d;
    if (!b || !s) return;
    var a = b.getAttribute('data-a'), refId = d.refId || d.word, krank = d.krank || '';
    if (a === 'close') hidePopup(true);
    else if (a === 'speak') api(s, '/EasyRead/api/speak', JSON.stringify({ text: d.word, langCode: lang.source || undefined }));
    else if (a === 'known') {
      api(s, '/EasyRead/api/markAs', JSON.stringify({ refId: refId, krankKey: krank }));
      var A = s.ready && s.win.Annotator && s.win.Annotator.instance;
      if (A) mutate(s, function () { A.markKnown(refId); });
      hidePopup(true);
    } else if (a === 'book') {
      api(s, '/EasyRead/api/wordbookOp', JSON.stringify(pop.inBook ? { word: d.word, remove: 'true' } : { word: d.word }));
      pop.inBook = !pop.inBook;
      bookLabel();
    } else if (a === 'answer') {
      var gen = pop.gen;
      api(s, '/EasyRead/api/answer', JSON.stringify({ refId: refId, answer: b.getAttribute('data-v'), krankKey: krank })).then(function (res) {
        if (gen === pop.gen) b.classList.add(pick(parse(res), ['correct', 'iscorrect', 'right']) === false ? 'nxr-bad' : 'nxr-ok');
      });
    }
  }

  // ---------------------------------------------------------------- background pagination (global)
  var job = null;
  function mapJson(all, entries) {
    return JSON.stringify({
      allPaginated: all,
      data: entries.map(function (e) { return { key: e[0], value: e[1].map(function (cfi) { return { cfi: cfi }; }) }; })
    });
  }
  function chapterStart(ci) { return 'epubcfi(/6/' + (ci + 1) * 2 + '!/4/2:0)'; }
  function endJob(j) {
    j.off = true;
    if (j.frame) j.frame.remove();
    j.frame = null;
    if (job === j) job = null;
  }
  async function paginateChapter(j, ps, ci, html) {
    var f = j.frame, old = f.contentDocument;
    f.srcdoc = html;
    var doc = await until(function () {
      var d = f.contentDocument;
      return d && d !== old && d.URL === 'about:srcdoc' && d.readyState !== 'loading' ? d : null;
    }, 10000);
    if (!doc || j.off) return null;
    ps.doc = doc; ps.win = doc.defaultView; ps.c = doc.getElementById('columnsContainer');
    if (!ps.c || !ps.win.ContentViewBookmarkRuntime) return null;
    ps.win._chapterIndex = ci;
    try { await Promise.race([doc.fonts.ready, sleep(1500)]); } catch (e) { /* no font loading API */ }
    await until(function () {
      return !doc.querySelector('[data-nx-pending]') && [].every.call(doc.images, function (im) { return im.complete; });
    }, 5000);
    if (j.off) return null;
    layout(ps, null);
    return ps.win.ContentViewBookmarkRuntime.pageStarts(ps.c, ps.pages).map(function (o) { return ps.win.encodeCfiString(o); });
  }
  async function runJob(j) {
    var cfg = j.cfg, ref = j.ref, s = j.s, cur = cfg.currentChapterIndex, total = cfg.totalChapters | 0;
    var call = function () { return ref.invokeMethodAsync.apply(ref, arguments); };
    var cached = await call('GetBackgroundPaginationCache', String(cfg.signatureHash || ''));
    if (j.off) return;
    if (typeof cached === 'string' && cached.trim()) return call('OnBackgroundPaginationComplete', cached);
    if (!s.doc) return;
    // Same head (reset CSS, easyread.css, content CSS), <html> styles and geometry as the live frame.
    var esc = function (t) { return String(t).replace(/&/g, '&amp;').replace(/"/g, '&quot;'); };
    var head = s.doc.head.innerHTML, htmlStyle = esc(s.doc.documentElement.getAttribute('style') || '');
    var script = s.doc.querySelector('script[src*="contentView.js"]'), src = esc(script ? script.getAttribute('src') : '');
    var o = cfg.options || {}, f = j.frame = document.createElement('iframe');
    f.setAttribute('aria-hidden', 'true');
    f.tabIndex = -1;
    f.style.cssText = 'position:fixed;left:-20000px;top:0;border:0;visibility:hidden;pointer-events:none;' +
      'width:' + (o.iframeWidth || s.iframe.clientWidth) + 'px;height:' + (o.iframeHeight || s.iframe.clientHeight) + 'px';
    document.body.appendChild(f);
    var ps = { mode: s.mode, cols: s.cols, anchor: null };
    while (j.queue.length) {
      var ci = j.queue.shift(), html = await call('GetChapterHtmlForPagination', ci);
      if (j.off) return;
      var cfis = html ? await paginateChapter(j, ps, ci, '<!DOCTYPE html><html style="' + htmlStyle + '"><head>' + head +
        '</head><body><div id="columnsContainer">' + html + '</div><script>window._contentViewFrameId=' + JSON.stringify(s.id) +
        ';<\/script><script src="' + src + '"><\/script></body></html>') : null;
      if (j.off) return;
      j.pages[ci] = cfis && cfis.length ? cfis : [chapterStart(ci)];
      await call('OnBackgroundChapterPaginated', ci, mapJson(false, [[ci, j.pages[ci]]]));
      await sleep(0);
    }
    var curMap = parse(cfg.currentChapterPaginationJson), curEntry = curMap && (curMap.data || []).filter(function (e) { return e.key === cur; })[0];
    j.pages[cur] = curEntry ? curEntry.value.map(function (v) { return v.cfi; }) : [chapterStart(cur)];
    var entries = [];
    for (var i = 0; i < total; i++) entries.push([i, j.pages[i] || [chapterStart(i)]]);
    var full = mapJson(true, entries);
    await call('SaveBackgroundPaginationCache', String(cfg.signatureHash || ''), String(cfg.signatureJson || ''), full);
    if (!j.off) await call('OnBackgroundPaginationComplete', full);
  }

  // ---------------------------------------------------------------- theme watch (global)
  var theme = { refs: new Map(), mo: null, mq: null, t: 0 };
  function themeChanged() {
    clearTimeout(theme.t);
    theme.t = setTimeout(function () { // after the host CSS variables have updated
      theme.refs.forEach(function (r, k) { r.invokeMethodAsync('OnGlobalThemeChanged').catch(function () { theme.refs.delete(k); }); });
    }, 60);
  }

  // ---------------------------------------------------------------- public API
  window.easyreadHost = {
    // Private: window.easyreadApi of the frames routes here (see contentView.js).
    _frameApi: function (frameId, url, data) {
      var s = frames.get(frameId);
      if (!s) return Promise.resolve('false');
      if (url === 'wordClicked') showWord(s, data);
      else if (url === 'wordMoved') {
        var d = parse(data);
        if (pop.s === s && pop.d && d && d.rect) { pop.d.rect = d.rect; place(d.rect); }
      } else if (url === 'menuHidden') { if (pop.s === s) hidePopup(false); }
      else return api(s, url, data);
      return Promise.resolve('true');
    },

    setDotNetBridge: function (frameId, ref) { st(frameId).ref = ref; },
    startPositionWatch: function (frameId, ref) {
      var s = st(frameId);
      s.ref = ref;
      s.watch = true;
      if (!s.hb) s.hb = setInterval(function () { if (document.visibilityState === 'visible') report(s); }, 6000); // dwell heartbeat
    },
    stopPositionWatch: function (frameId) {
      var s = frames.get(frameId);
      if (!s) return;
      clearInterval(s.hb); clearTimeout(s.rt); clearTimeout(s.lt); clearTimeout(s.crTimer);
      if (pop.s === s) hidePopup(false);
      s.gen++; s.ready = false; s.watch = false;
      frames.delete(frameId);
    },
    gotoChapterPage: function (frameId, pageNumber) {
      var s = live(frameId);
      if (!s) return;
      scrollPos(s, (clamp(Math.round(pageNumber) || 1, 1, s.pages) - 1) * where(s).stride, false);
      s.anchor = null;
      queueReport(s, 0);
    },
    gotoChapterScrollFraction: function (frameId, fraction) {
      var s = live(frameId);
      if (!s) return false;
      scrollPos(s, clamp(+fraction || 0, 0, 1) * where(s).max, false);
      s.anchor = null;
      queueReport(s, 0);
      return true;
    },
    getReaderIframeSize: function (frameId) {
      var f = document.getElementById(frameId);
      return f ? { width: Math.round(f.clientWidth), height: Math.round(f.clientHeight) } : null;
    },
    waitForLayoutStable: async function (frameId) {
      var s = live(frameId);
      if (!s) return true;
      var doc = s.doc, t0 = Date.now(), last = '', same = 0;
      try { await Promise.race([doc.fonts.ready, sleep(1000)]); } catch (e) { /* no font loading API */ }
      if (s.lt) relayout(s);
      while (Date.now() - t0 < 1500 && s.doc === doc) {
        await nextFrame();
        var c = s.c, k = [c.clientWidth, c.clientHeight, c.scrollWidth, c.scrollHeight, c.scrollLeft, c.scrollTop, s.lt ? 1 : 0].join();
        if (k !== last) { last = k; same = 0; } else if (++same >= 2) break;
      }
      return true;
    },

    applyCssStylesBatch: setStyles,
    applyStylesWhenReady: setStyles,
    setColumnLayout: setColumns,
    applyColumnLayoutWhenReady: setColumns,
    setScrollMode: function (frameId, scrollMode) {
      var s = st(frameId), mode = MODES.indexOf(scrollMode) >= 0 ? scrollMode : 'h-paged';
      if (mode === s.mode) return;
      s.mode = mode;
      relayout(s);
    },
    getComputedCssVar: function (name) { return getComputedStyle(document.documentElement).getPropertyValue(name).trim(); },
    startThemeWatch: function (ref) {
      theme.refs.set(ref && ref._id != null ? ref._id : ref, ref);
      if (theme.mo) return;
      var opt = { attributes: true, attributeFilter: ['class', 'style', 'data-theme'] };
      theme.mo = new MutationObserver(themeChanged);
      theme.mo.observe(document.documentElement, opt);
      if (document.body) theme.mo.observe(document.body, opt);
      theme.mq = window.matchMedia('(prefers-color-scheme: dark)');
      theme.mq.addEventListener('change', themeChanged);
    },
    stopThemeWatch: function () {
      if (theme.mo) theme.mo.disconnect();
      if (theme.mq) theme.mq.removeEventListener('change', themeChanged);
      clearTimeout(theme.t);
      theme = { refs: new Map(), mo: null, mq: null, t: 0 };
    },

    getVisibleBookmarkCfis: function (frameId, cfis) {
      var s = live(frameId);
      if (!s || !Array.isArray(cfis)) return [];
      var w = where(s), rt = R(s);
      return cfis.filter(function (cfi) {
        if (typeof cfi !== 'string' || otherChapter(s, cfi)) return false;
        var p = rt.posOf(s.c, cfi);
        return p != null && p >= w.pos && p < w.pos + w.stride;
      });
    },
    getBookmarkTargetPage: function (frameId, cfi) {
      var s = live(frameId);
      if (!s || typeof cfi !== 'string' || otherChapter(s, cfi)) return 0;
      var p = R(s).posOf(s.c, cfi);
      return p == null ? 0 : clamp(Math.floor(p / where(s).stride) + 1, 1, s.pages);
    },
    flashBookmarkText: function (frameId, cfi) { var s = live(frameId); if (s && cfi) R(s).flash(cfi, s.c); },
    showBookmarkIndicator: function (frameId, cfi) { var s = live(frameId), v = s && cvOf(s); if (v && cfi) v.showBookmarkIndicator(cfi); },

    generateContentViewPaginationMap: function (frameId, chapterIndex) {
      var s = live(frameId);
      if (!s) return null;
      var changed = s.chapter !== chapterIndex;
      setChapter(s, chapterIndex, true);
      if (s.lt) relayout(s);
      if (changed) queueReport(s, 0); // the CFIs reported so far carried another spine step
      var cfis = R(s).pageStarts(s.c, s.pages).map(function (o) { return s.win.encodeCfiString(o); });
      return mapJson(false, [[chapterIndex, cfis]]);
    },
    startBackgroundPagination: function (frameId, configJson) {
      window.easyreadHost.cancelBackgroundPagination();
      var s = frames.get(frameId), cfg = parse(configJson);
      if (!s || !s.ref || !cfg) return false;
      if (typeof cfg.currentChapterIndex === 'number') setChapter(s, cfg.currentChapterIndex, true);
      var queue = [];
      for (var i = 0; i < (cfg.totalChapters | 0); i++) if (i !== cfg.currentChapterIndex) queue.push(i);
      var j = job = { off: false, s: s, ref: s.ref, cfg: cfg, queue: queue, pages: {}, frame: null };
      runJob(j).catch(function (e) { if (!j.off) console.warn('[NxReader] background pagination failed', e); })
        .then(function () { endJob(j); });
      return true;
    },
    cancelBackgroundPagination: function () { if (job) endJob(job); return true; },
    prioritizeBackgroundChapter: function (chapterIndex) {
      var k = job ? job.queue.indexOf(chapterIndex) : -1;
      if (k > 0) { job.queue.splice(k, 1); job.queue.unshift(chapterIndex); }
      return true;
    },

    prepareTtsSentences: function (frameId) {
      var s = live(frameId);
      if (!s) return null;
      var rt = R(s), list = rt.ttsPrepare(s.c, lang.source || undefined);
      if (!list.length) return null;
      var a = rt.generateCFI(s.c), start = 0;
      for (var i = 0; i < list.length; i++) {
        if (list[i].b > a.blockIndex || (list[i].b === a.blockIndex && list[i].e > a.charOffset)) { start = i; break; }
      }
      return { sentences: list.map(function (x) { return { index: x.index, text: x.text }; }), startIndex: start };
    },
    highlightTtsSentence: function (frameId, sentenceIndex) {
      var s = live(frameId);
      if (!s) return;
      s.c.querySelectorAll('.nx-tts-on').forEach(function (e) { e.classList.remove('nx-tts-on'); });
      var spans = s.c.querySelectorAll('span.nx-tts[data-ti="' + (sentenceIndex | 0) + '"]');
      if (!spans.length) return;
      spans.forEach(function (e) { e.classList.add('nx-tts-on'); });
      var p = R(s).posOfElement(s.c, spans[0]), w = where(s), vc = s.mode === 'v-continuous';
      if (p == null || (p >= w.pos && p < w.pos + w.stride)) return;
      scrollPos(s, vc ? p - w.stride / 3 : Math.floor(p / w.stride) * w.stride, vc);
      s.anchor = null;
    },
    clearTtsHighlight: function (frameId) { var s = live(frameId); if (s) R(s).ttsClear(s.c); },

    toggleEasyRead: function (frameId, enable, mode, langCount, wordOverlay) {
      var s = st(frameId), on = !!enable && (mode === 2 || mode === 3 || !!wordOverlay);
      s.er = { on: on, mode: mode | 0, words: !!wordOverlay, lookUp: s.er && s.er.lookUp };
      s.auto = on;
      if (s.ready) applyEr(s, true);
    },
    enableAutoAnnotation: function (frameId, enable) {
      var s = st(frameId), v = s.ready && cvOf(s);
      s.auto = !!enable;
      if (v) mutate(s, function () { v.enableAutoAnnotation(!!enable); });
    },
    setLanguageConfig: function (sourceLang, targetLang) {
      lang = { source: sourceLang || null, target: targetLang || null };
    },
    retranslateChapter: function (frameId) {
      var s = live(frameId), v = s && cvOf(s), A = v && s.win.Annotator.instance;
      if (A) mutate(s, function () { A.reset(); v.refreshAnnotationLayout(); });
    },
    _onStreamedSentences: function (frameId, sentences, completed, total, sentenceTexts, sessionId) {
      var s = frames.get(frameId);
      if (!s || (arguments.length >= 6 && s.session != null && sessionId !== s.session)) return true;
      pushTranslations(s, sentences, sentenceTexts);
      return true;
    },
    setParallelTranslationSession: function (frameId, sessionId) { st(frameId).session = sessionId; },
    rebuildParallelContent: function (frameId) {
      var s = live(frameId);
      if (!s) return;
      s.er = { on: true, mode: 3, words: !!(s.er && s.er.words), lookUp: s.er && s.er.lookUp };
      s.auto = true;
      applyEr(s, true);
      contentReady(s);
    },
    // JSON {"p{block}": text} of the chapter's paragraphs (the ids _onStreamedSentences accepts).
    _getParagraphTexts: function (frameId) {
      var s = live(frameId);
      if (!s) return null;
      var out = {};
      R(s).blockTexts(s.c).forEach(function (t, i) { t = t.replace(/\s+/g, ' ').trim(); if (t) out['p' + i] = t; });
      return JSON.stringify(out);
    },
    // JSON {startCfi, endCfi, ids: visible paragraph ids, text: visible text}.
    _getViewportRange: function (frameId) {
      var s = live(frameId);
      if (!s) return null;
      var rt = R(s), a = rt.generateCFI(s.c), b = rt.generateEndCFI(s.c), texts = rt.blockTexts(s.c), ids = [], parts = [];
      for (var i = a.blockIndex; i <= b.blockIndex && i < texts.length; i++) {
        var t = texts[i].slice(i === a.blockIndex ? a.charOffset : 0, i === b.blockIndex ? b.charOffset + 1 : undefined);
        if (t.trim()) { ids.push('p' + i); parts.push(t); }
      }
      return JSON.stringify({
        startCfi: s.win.encodeCfiString(a), endCfi: s.win.encodeCfiString(b), ids: ids,
        text: parts.join('\n').replace(/[ \t\r\f\v]+/g, ' ').trim()
      });
    },
    getParallelInfo: function (frameId) {
      var f = document.getElementById(frameId), s = frames.get(frameId);
      return { width: f ? Math.round(f.clientWidth) : 0, minColWidth: Math.round(s ? minCol(s) : DEFAULT_MIN_COL) };
    }
  };

  function otherChapter(s, cfi) { var o = s.win.decodeCfiString(cfi); return !!o && o.chapterIndex !== s.chapter; }
  function navigateCfi(s, cfi) {
    if (!s || typeof cfi !== 'string') return false;
    var o = s.win.decodeCfiString(cfi);
    if (o && s.sure && o.chapterIndex !== s.chapter) return false; // another chapter's position
    if (!o) { o = parse(cfi); if (!o || typeof o.blockIndex !== 'number') return false; } // legacy JSON
    R(s).resolveCFI(o, s.c, s.c, false);
    s.anchor = { blockIndex: o.blockIndex, charOffset: o.charOffset | 0 };
    queueReport(s, 0);
    return true;
  }

  window.nxReaderInterop = {
    writeIframeDocument: async function (frameId, html) {
      var f = document.getElementById(frameId);
      if (!f || typeof html !== 'string') return false;
      var s = st(frameId), gen = ++s.gen, old = f.contentDocument;
      if (pop.s === s) hidePopup(false);
      clearTimeout(s.lt); clearTimeout(s.crTimer);
      s.ready = false;
      inferChapter(s, html);
      f.srcdoc = html;
      var doc = await until(function () {
        var d = f.contentDocument;
        return d && d !== old && d.URL === 'about:srcdoc' && d.readyState !== 'loading' && d.getElementById('columnsContainer') ? d : null;
      }, 10000);
      if (!doc || gen !== s.gen) return false;
      await attach(s, f, doc, gen);
      return gen === s.gen;
    },
    waitForContentViewReady: async function (frameId, maxAttempts, intervalMs) {
      for (var i = 0; i < (maxAttempts || 100); i++) {
        if (live(frameId) && cvOf(frames.get(frameId))) return true;
        await sleep(intervalMs || 50);
      }
      return false;
    }
  };

  window.contentViewBridge = {
    getCurrentCfi: function (frameId) {
      var s = live(frameId);
      return s ? s.win.encodeCfiString(R(s).generateCFI(s.c)) : null;
    },
    getViewportCfiRange: function (frameId) {
      var s = live(frameId);
      if (!s) return null;
      return { startCfi: s.win.encodeCfiString(R(s).generateCFI(s.c)), endCfi: s.win.encodeCfiString(R(s).generateEndCFI(s.c)) };
    },
    restoreCfi: function (frameId, cfi) { navigateCfi(live(frameId), cfi); },
    getTextAtCfi: function (frameId, cfi, maxLen) {
      var s = live(frameId);
      return s && cfi ? R(s).getTextAtCfi(cfi, s.c, maxLen || 30) : null;
    },
    scrollToCfi: function (frameId, cfi, showIndicator) {
      var s = live(frameId);
      if (navigateCfi(s, cfi) && showIndicator) setTimeout(function () { window.easyreadHost.showBookmarkIndicator(frameId, cfi); }, 60);
    },
    updateTranslationsFromJson: function (frameId, sentencesJson, textAttrsJson) {
      pushTranslations(frames.get(frameId), parse(sentencesJson), textAttrsJson ? parse(textAttrsJson) : null);
      return true;
    },
    enableAnnotationFromResult: function (frameId, resultJson) {
      var o = parse(resultJson), s = st(frameId);
      if (!o || typeof o !== 'object') return false;
      var m = String(pick(o, ['mode', 'annotationmode']) || '');
      s.er = { on: true, mode: /parallel/.test(m) ? 3 : /sentence/.test(m) ? 2 : 0, words: !/^(sentence|parallel)$/.test(m), lookUp: o };
      s.auto = true;
      if (s.ready) applyEr(s, true);
      return true;
    },
    hasVisibleWordAnnotations: function (frameId) {
      var s = live(frameId);
      if (!s) return false;
      if (pop.s === s && !pop.el.hidden) return true;
      var els = s.c.querySelectorAll('ruby.nx-w,span.er-t,span.er-pt'), W = s.c.clientWidth, H = s.c.clientHeight;
      for (var i = 0; i < els.length; i++) {
        var r = els[i].getBoundingClientRect();
        if (r.width && r.right > 0 && r.left < W && r.bottom > 0 && r.top < H) return true;
      }
      return false;
    }
  };
})();
