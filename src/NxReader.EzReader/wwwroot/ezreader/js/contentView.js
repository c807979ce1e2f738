/* NxReader content view: runs inside the reader iframe (see BuildContentViewSrcdoc).
 * Defines Annotator, ContentViewBookmarkRuntime, encodeCfiString/decodeCfiString/generateEndCFI,
 * easyreadApi (routed to the host page) and loads images stored inside the .epub archive. */
(function () {
  'use strict';
  var BLOCKS = 'p,h1,h2,h3,h4,h5,h6,li,dt,dd,blockquote,pre,div,section,article,aside,header,footer,figure,' +
    'figcaption,table,thead,tbody,tfoot,tr,td,th,caption,ul,ol,dl,hr,address,center,main,nav,details,summary';
  var SKIP = 'rt,rp,script,style,.nx-ins'; // text that does not count in charOffset

  function mk(tag, cls) { var e = document.createElement(tag); if (cls) e.className = cls; return e; }
  function container() { return document.getElementById('columnsContainer'); }

  // ---- Blocks: the leaf block elements of the container, in document order ----
  function blocks(c) {
    var all = c.querySelectorAll(BLOCKS), out = [];
    for (var i = 0; i < all.length; i++) {
      var el = all[i], next = all[i + 1];
      if ((next && el.contains(next)) || el.closest('.nx-ins')) continue;
      out.push(el);
    }
    return out.length ? out : [c];
  }

  function textModel(block) {
    var w = document.createTreeWalker(block, NodeFilter.SHOW_TEXT, {
      acceptNode: function (n) { return n.parentElement.closest(SKIP) ? NodeFilter.FILTER_REJECT : NodeFilter.FILTER_ACCEPT; }
    });
    var m = { block: block, nodes: [], starts: [], total: 0, text: '' }, n, parts = [];
    while ((n = w.nextNode())) {
      if (!n.data.length) continue;
      m.nodes.push(n); m.starts.push(m.total); m.total += n.data.length; parts.push(n.data);
    }
    m.text = parts.join('');
    return m;
  }

  function nodeAt(m, i) {
    var lo = 0, hi = m.nodes.length - 1;
    while (lo < hi) { var mid = (lo + hi + 1) >> 1; if (m.starts[mid] <= i) lo = mid; else hi = mid - 1; }
    return { node: m.nodes[lo], offset: Math.min(i - m.starts[lo], m.nodes[lo].data.length) };
  }

  function rangeOf(m, a, b) {
    var r = document.createRange(), p = nodeAt(m, a), q = nodeAt(m, Math.max(a, b - 1));
    r.setStart(p.node, p.offset);
    r.setEnd(q.node, Math.min(q.offset + 1, q.node.data.length));
    return r;
  }

  function charRect(m, i) {
    var rs = rangeOf(m, i, i + 1).getClientRects();
    for (var k = 0; k < rs.length; k++) if (rs[k].width || rs[k].height) return rs[k];
    return null;
  }

  // ---- Geometry: positions along the paging axis, in scroll coordinates ----
  function geo(c) {
    var cs = getComputedStyle(c), h = (cs.scrollSnapType || '').indexOf('x') >= 0, r = c.getBoundingClientRect();
    return {
      h: h, snapY: !h && (cs.scrollSnapType || '').indexOf('y') >= 0,
      stride: (h ? c.clientWidth : c.clientHeight) || 1,
      ox: r.left - c.scrollLeft, oy: r.top - c.scrollTop, pos: h ? c.scrollLeft : c.scrollTop
    };
  }
  function rpos(g, r) { return g.h ? (r.left + r.right) / 2 - g.ox : (r.top + r.bottom) / 2 - g.oy; }
  function elPos(g, el) { var rs = el.getClientRects(); return rs.length ? rpos(g, rs[0]) : null; }

  // Position of char i; collapsed whitespace takes the position of the next rendered char.
  function posAt(g, m, i) {
    var k, r;
    for (k = i; k < m.total && k < i + 48; k++) if ((r = charRect(m, k))) return rpos(g, r);
    for (k = i - 1; k >= 0 && k > i - 48; k--) if ((r = charRect(m, k))) return rpos(g, r);
    return elPos(g, m.block);
  }

  function blockEnd(g, el) { var m = textModel(el); return m.total ? posAt(g, m, m.total - 1) : elPos(g, el); }

  // First position (block, offset) whose axis position is >= t, or null past the end.
  // Page thresholds fall in the column gap or on a page edge, so the test is monotonic.
  function findFirst(g, bl, t) {
    var lo = 0, hi = bl.length;
    while (lo < hi) { var mid = (lo + hi) >> 1, e = blockEnd(g, bl[mid]); if (e != null && e >= t) hi = mid; else lo = mid + 1; }
    if (lo >= bl.length) return null;
    var m = textModel(bl[lo]);
    if (!m.total) return { b: lo, o: 0 };
    var a = 0, z = m.total - 1;
    while (a < z) { var md = (a + z) >> 1, p = posAt(g, m, md); if (p != null && p >= t) z = md; else a = md + 1; }
    return { b: lo, o: a };
  }
  function lastOf(bl, b) { return { b: b, o: Math.max(0, textModel(bl[b]).total - 1) }; }
  function obj(p) { return { blockIndex: p.b, charOffset: p.o }; }

  // ---- CFI strings ----
  function decodeCfiString(s) {
    if (typeof s !== 'string') return null;
    var m = /^epubcfi\((.*)\)$/.exec(s.trim());
    if (!m) return null;
    var parts = m[1].split(','), body = parts[0] + (parts.length > 1 ? parts[1] : '');
    var x = /^\/6\/(\d+)(?:\[[^\]]*\])?!\/4(?:\[[^\]]*\])?(?:\/(\d+))?[^:]*(?::(\d+))?/.exec(body);
    if (!x) return null;
    return {
      chapterIndex: Math.max(0, (+x[1] >> 1) - 1),
      blockIndex: x[2] ? Math.max(0, (+x[2] >> 1) - 1) : 0,
      charOffset: x[3] ? +x[3] : 0
    };
  }
  function encodeCfiString(o) {
    if (typeof o === 'string') return o;
    if (!o) return '';
    var ci = typeof o.chapterIndex === 'number' ? o.chapterIndex : (window._chapterIndex || 0);
    return 'epubcfi(/6/' + (ci + 1) * 2 + '!/4/' + ((o.blockIndex | 0) + 1) * 2 + ':' + (o.charOffset | 0) + ')';
  }
  function toObj(cfi) {
    if (cfi && typeof cfi === 'object') return cfi;
    if (typeof cfi !== 'string') return null;
    if (cfi.indexOf('epubcfi(') === 0) return decodeCfiString(cfi);
    try { var o = JSON.parse(cfi); return o && typeof o.blockIndex === 'number' ? o : null; } catch (e) { return null; }
  }

  // Block, text model, offset and axis position of a CFI (string or object).
  function locate(c, cfi) {
    var o = toObj(cfi);
    if (!o) return null;
    var bl = blocks(c), b = Math.min(Math.max(0, o.blockIndex | 0), bl.length - 1), m = textModel(bl[b]), g = geo(c);
    var off = m.total ? Math.min(Math.max(0, o.charOffset | 0), m.total - 1) : 0;
    var rect = m.total ? charRect(m, off) : null;
    var pos = rect ? rpos(g, rect) : m.total ? posAt(g, m, off) : elPos(g, bl[b]);
    if (pos == null) return null;
    if (!rect) { var rs = bl[b].getClientRects(); rect = rs[0] || null; }
    return { g: g, bl: bl, b: b, m: m, o: off, pos: pos, rect: rect };
  }

  function scrollTo(c, g, target, smooth) {
    var opt = { behavior: smooth ? 'smooth' : 'instant' };
    opt[g.h ? 'left' : 'top'] = Math.max(0, target);
    c.scrollTo(opt);
  }

  // Range from the CFI to the end of its sentence (at most 160 chars).
  function sentenceRange(L) {
    if (!L.m.total) return null;
    var t = L.m.text, end = Math.min(t.length, L.o + 160), re = /[.!?\u3002\uff01\uff1f](?=\s|$)/g;
    re.lastIndex = L.o;
    var hit = re.exec(t);
    if (hit && hit.index < end) end = hit.index + 1;
    return rangeOf(L.m, L.o, Math.max(L.o + 1, end));
  }

  function overlay(c, g, cls, r, ms) {
    var e = mk('div', 'nx-ins ' + cls);
    e.style.left = (r.left - g.ox) + 'px'; e.style.top = (r.top - g.oy) + 'px';
    if (r.width != null) { e.style.width = r.width + 'px'; e.style.height = r.height + 'px'; }
    c.appendChild(e);
    setTimeout(function () { e.remove(); }, ms);
  }

  var runtime = {
    generateCFI: function (c) {
      var g = geo(c), bl = blocks(c), f = findFirst(g, bl, g.pos);
      return obj(f || lastOf(bl, bl.length - 1));
    },
    generateEndCFI: function (c) {
      var g = geo(c), bl = blocks(c), f = findFirst(g, bl, g.pos + g.stride);
      if (!f) return obj(lastOf(bl, bl.length - 1));
      if (f.o > 0) return obj({ b: f.b, o: f.o - 1 });
      return obj(f.b > 0 ? lastOf(bl, f.b - 1) : f);
    },
    resolveCFI: function (cfi, c, sc, smooth) {
      var L = locate(c, cfi);
      if (!L) return;
      var g = L.g, paged = g.h || g.snapY;
      scrollTo(c, g, paged ? Math.floor(L.pos / g.stride) * g.stride : L.rect.top - g.oy, smooth);
    },
    resolveCfiRange: function (cfi, c) { var L = locate(c, cfi); return L && sentenceRange(L); },
    showBookmarkIndicator: function (cfi, c) {
      var L = locate(c, cfi);
      if (!L || !L.rect) return;
      c.querySelectorAll('.nx-bm-ind').forEach(function (e) { e.remove(); });
      // Put the marker left of the line: use the block fragment that holds the char.
      var left = L.rect.left, mid = (L.rect.top + L.rect.bottom) / 2, rs = L.bl[L.b].getClientRects();
      for (var i = 0; i < rs.length; i++) if (rs[i].top <= mid && rs[i].bottom >= mid && rs[i].left <= L.rect.left) { left = rs[i].left; break; }
      overlay(c, L.g, 'nx-bm-ind', { left: left - 16, top: L.rect.top }, 3000);
    },
    getTextAtCfi: function (cfi, c, maxLen) {
      var L = locate(c, cfi), out = '';
      if (!L) return '';
      maxLen = maxLen || 30;
      for (var b = L.b; b < L.bl.length && out.length < maxLen; b++) {
        var t = b === L.b ? L.m.text.slice(L.o) : textModel(L.bl[b]).text;
        out = (out + ' ' + t).replace(/\s+/g, ' ').trim();
      }
      return out.slice(0, maxLen);
    },
    // Used by host.js: page starts, CFI positions, flashes and read-aloud wrapping.
    pageStarts: function (c, pages) {
      var g = geo(c), bl = blocks(c), out = [{ blockIndex: 0, charOffset: 0 }];
      for (var p = 1; p < pages; p++) out.push(obj(findFirst(g, bl, p * g.stride) || lastOf(bl, bl.length - 1)));
      return out;
    },
    posOf: function (c, cfi) { var L = locate(c, cfi); return L ? L.pos : null; },
    posOfElement: function (c, el) { return elPos(geo(c), el); },
    flash: function (cfi, c) {
      var L = locate(c, cfi), r = L && sentenceRange(L);
      if (!r) return;
      var rs = r.getClientRects();
      for (var i = 0; i < rs.length; i++) if (rs[i].width) overlay(c, L.g, 'nx-flash', rs[i], 1700);
    },
    blockTexts: function (c) {
      return blocks(c).map(function (b) { return textModel(b).text; });
    },
    ttsPrepare: function (c, lang) {
      runtime.ttsClear(c);
      var list = [];
      blocks(c).forEach(function (b, bi) {
        var m = textModel(b), rs = sentenceRanges(m.text, lang);
        wrapRanges(m, rs, function (r, t) { var s = mk('span', 'nx-tts'); s.setAttribute('data-ti', r.n); s.textContent = t; return s; }, list.length);
        rs.forEach(function (r) { list.push({ index: list.length, text: m.text.slice(r.s, r.e).replace(/\s+/g, ' ').trim(), b: bi, e: r.e }); });
      });
      return list;
    },
    ttsClear: function (c) { unwrapAll(c, 'span.nx-tts'); }
  };

  // ---- Wrapping text ranges (sentences, words) without changing the text ----
  var segs = {};
  function segmenter(gran, lang) {
    var k = gran + '|' + (lang || '');
    if (!segs[k]) {
      try { segs[k] = new Intl.Segmenter(lang || undefined, { granularity: gran }); }
      catch (e) { segs[k] = new Intl.Segmenter(undefined, { granularity: gran }); }
    }
    return segs[k];
  }
  function sentenceRanges(text, lang) {
    var out = [], it = segmenter('sentence', lang).segment(text)[Symbol.iterator](), x;
    while (!(x = it.next()).done) {
      var seg = x.value.segment, lead = seg.length - seg.replace(/^\s+/, '').length, body = seg.trim();
      if (body) out.push({ s: x.value.index + lead, e: x.value.index + lead + body.length, k: out.length });
    }
    return out;
  }
  function wordRanges(text, lang) {
    var out = [], it = segmenter('word', lang).segment(text)[Symbol.iterator](), x;
    while (!(x = it.next()).done) {
      if (x.value.isWordLike && /\p{L}/u.test(x.value.segment)) out.push({ s: x.value.index, e: x.value.index + x.value.segment.length });
    }
    return out;
  }
  // Replaces the covered parts of the text nodes of m with make(range, text) elements.
  function wrapRanges(m, ranges, make, base) {
    var ri = 0;
    ranges.forEach(function (r, i) { r.n = (base || 0) + i; });
    for (var i = 0; i < m.nodes.length && ri < ranges.length; i++) {
      var node = m.nodes[i], ns = m.starts[i], text = node.data, ne = ns + text.length, pos = ns, frag = null;
      while (ri < ranges.length && ranges[ri].s < ne) {
        var r = ranges[ri], a = Math.max(r.s, ns), b = Math.min(r.e, ne);
        if (b > a) {
          frag = frag || document.createDocumentFragment();
          if (a > pos) frag.appendChild(document.createTextNode(text.slice(pos - ns, a - ns)));
          frag.appendChild(make(r, text.slice(a - ns, b - ns)));
          pos = b;
        }
        if (r.e <= ne) ri++; else break;
      }
      if (frag) {
        if (pos < ne) frag.appendChild(document.createTextNode(text.slice(pos - ns)));
        node.parentNode.replaceChild(frag, node);
      }
    }
  }
  function unwrapAll(c, sel) {
    var parents = new Set();
    c.querySelectorAll(sel).forEach(function (e) {
      var p = e.parentNode;
      if (!p) return;
      while (e.firstChild) p.insertBefore(e.firstChild, e);
      p.removeChild(e);
      parents.add(p);
    });
    parents.forEach(function (p) { p.normalize(); });
  }

  // ---- Glosses: accept a word -> gloss map in several shapes ----
  function pick(o, names) { // first of names (lower case) present in o, any key case
    if (!o || typeof o !== 'object') return undefined;
    var low = {};
    Object.keys(o).forEach(function (k) { low[k.toLowerCase()] = o[k]; });
    for (var i = 0; i < names.length; i++) if (low[names[i]] !== undefined) return low[names[i]];
    return undefined;
  }
  var WORD = ['word', 'source', 'term', 'lemma', 'key', 'text'];
  var GLOSS = ['gloss', 'translation', 'translated', 'meaning', 'definition', 'trans', 'target', 'value'];
  var ENVELOPE = ['results', 'result', 'lookup', 'words', 'glosses', 'translations', 'data', 'items'];
  var META = ['lang', 'language', 'mode', 'ok', 'error', 'success', 'status', 'count'];
  function addGloss(out, word, v, names) {
    var g = v, r = null, k = null;
    if (Array.isArray(v)) g = v.filter(function (x) { return typeof x === 'string'; }).join('; ');
    else if (v && typeof v === 'object') { g = pick(v, names); r = pick(v, ['refid', 'ref', 'id']); k = pick(v, ['krank', 'krankkey', 'rank']); }
    if (typeof word === 'string' && word && typeof g === 'string' && g.trim()) {
      out[word.toLowerCase()] = { g: g.trim(), r: r == null ? null : String(r), k: k == null ? null : String(k) };
    }
  }
  function parseGlosses(x, out) {
    out = out || {};
    if (typeof x === 'string') { try { x = JSON.parse(x); } catch (e) { return out; } }
    if (!x || typeof x !== 'object') return out;
    if (Array.isArray(x)) {
      x.forEach(function (it) {
        if (Array.isArray(it)) addGloss(out, it[0], it[1], GLOSS);
        else if (it && typeof it === 'object') addGloss(out, pick(it, WORD), it, GLOSS);
      });
      return out;
    }
    var inner = pick(x, ENVELOPE);
    if (inner && typeof inner === 'object' || (typeof inner === 'string' && /^\s*[[{]/.test(inner))) return parseGlosses(inner, out);
    Object.keys(x).forEach(function (k) { if (META.indexOf(k.toLowerCase()) < 0) addGloss(out, k, x[k], GLOSS.concat('text')); });
    return out;
  }

  // ---- Annotator: word glosses, sentence mode, translations, parallel layout ----
  class Annotator {
    constructor(c) {
      this.c = c; this.cfg = { mode: 'none' }; this.gloss = {}; this.trans = {}; this.asked = {}; this.known = {};
      Annotator.instance = this;
    }
    reset() { this.gloss = {}; this.trans = {}; this.asked = {}; }
    setConfig(cfg) {
      this.cfg = cfg || { mode: 'none' };
      Object.assign(this.gloss, parseGlosses(this.cfg.lookUp));
    }
    clearAll() {
      this.c.querySelectorAll('.er-t,.er-pt,ruby.nx-w > rt').forEach(function (e) { e.remove(); });
      unwrapAll(this.c, 'ruby.nx-w,span.sw,span.er-s');
      document.body.classList.remove('er-parallel');
    }
    annotateAll() {
      var cfg = this.cfg, mode = cfg.mode, self = this;
      if (!mode || mode === 'none') return;
      var sent = mode === 'sentence' || mode === 'parallel', words = mode === 'word' || !!cfg.words;
      blocks(this.c).forEach(function (b, bi) {
        if (sent) {
          var ms = textModel(b);
          wrapRanges(ms, sentenceRanges(ms.text, cfg.lang), function (r, t) {
            var s = mk('span', 'er-s'); s.setAttribute('data-sid', 'p' + bi + 's' + r.k); s.textContent = t; return s;
          });
        }
        if (words && !b.closest('pre,code')) {
          var m = textModel(b);
          wrapRanges(m, wordRanges(m.text, cfg.lang), function (r, t) { return self.wordEl(t); });
        }
      });
      document.body.classList.toggle('er-parallel', mode === 'parallel');
      if (sent) this.renderTrans();
      if (words) this.requestGlosses();
    }
    wordEl(t) {
      var key = t.toLowerCase(), g = this.gloss[key], e;
      if (g && !this.known[g.r || key]) {
        e = mk('ruby', 'nx-w'); e.appendChild(document.createTextNode(t));
        var rt = mk('rt'); rt.textContent = g.g; e.appendChild(rt);
      } else { e = mk('span', 'sw'); e.textContent = t; }
      e.setAttribute('refid', (g && g.r) || key);
      e.setAttribute('krank', (g && g.k) || '');
      return e;
    }
    requestGlosses() {
      var self = this, want = [];
      this.c.querySelectorAll('span.sw').forEach(function (e) {
        var k = e.textContent.toLowerCase();
        if (!self.gloss[k] && !self.asked[k]) { self.asked[k] = 1; want.push(k); }
      });
      for (var i = 0; i < want.length; i += 200) {
        var data = JSON.stringify({ words: want.slice(i, i + 200), lang: this.cfg.targetLang, sourceLang: this.cfg.lang });
        window.easyreadApi.invokeMethodAsync('/EasyRead/api/translateWords', data).then(function (res) {
          var got = parseGlosses(res);
          if (!Object.keys(got).length || Annotator.instance !== self) return;
          var keep = runtime.generateCFI(self.c); // the host re-lays out around this position
          self.applyGlosses(got);
          window.dispatchEvent(new CustomEvent('nx-relayout', { detail: keep }));
        }, function (e) { console.warn('[NxReader] translateWords failed', e); });
      }
    }
    updateTranslations(lookUp, sentences) {
      var self = this;
      this.applyGlosses(parseGlosses(lookUp));
      if (sentences && typeof sentences === 'object') {
        Object.keys(sentences).forEach(function (id) {
          self.trans[id] = [].concat(sentences[id]).filter(function (x) { return typeof x === 'string' && x.trim(); });
        });
        if (this.cfg.mode === 'sentence' || this.cfg.mode === 'parallel') this.renderTrans();
      }
    }
    applyGlosses(fresh) {
      var self = this;
      Object.assign(this.gloss, fresh);
      if (!Object.keys(fresh).length) return;
      this.c.querySelectorAll('span.sw,ruby.nx-w').forEach(function (e) {
        var t = e.tagName === 'RUBY' ? e.firstChild.nodeValue : e.textContent;
        if (fresh[t.toLowerCase()]) e.replaceWith(self.wordEl(t));
      });
    }
    // Ids: "p{block}" for a paragraph, "p{block}s{k}" for its k-th sentence; values: one string per language.
    renderTrans() {
      var c = this.c, self = this, byPara = {};
      c.querySelectorAll('.er-t,.er-pt').forEach(function (e) { e.remove(); });
      Object.keys(this.trans).forEach(function (id) {
        var m = /^p(\d+)(?:s(\d+))?$/.exec(id), lines = self.trans[id];
        if (!m || !lines.length) return;
        if (m[2] != null && self.cfg.mode === 'sentence') {
          var spans = c.querySelectorAll('span.er-s[data-sid="' + id + '"]');
          if (spans.length) {
            var t = mk('span', 'er-t nx-ins'), last = spans[spans.length - 1];
            t.textContent = lines.join(' \u00b7 ');
            last.parentNode.insertBefore(t, last.nextSibling);
            return;
          }
        }
        (byPara[m[1]] = byPara[m[1]] || []).push({ k: m[2] == null ? -1 : +m[2], lines: lines });
      });
      var bl = blocks(c);
      Object.keys(byPara).forEach(function (b) {
        if (!bl[b]) return;
        var parts = byPara[b].sort(function (x, y) { return x.k - y.k; });
        if (parts[0].k < 0) parts = [parts[0]]; // a paragraph translation wins over its sentences
        var box = mk('span', 'er-pt nx-ins'), n = Math.max.apply(null, parts.map(function (p) { return p.lines.length; }));
        box.setAttribute('data-for', 'p' + b);
        for (var l = 0; l < n; l++) {
          var line = mk('span', 'er-tl');
          line.textContent = parts.map(function (p) { return p.lines[l] || ''; }).join(' ').trim();
          box.appendChild(line);
        }
        bl[b].appendChild(box);
      });
    }
    idForText(text) {
      var norm = function (t) { return String(t || '').replace(/\s+/g, ' ').trim(); }, want = norm(text), hit = null;
      if (!want) return null;
      this.c.querySelectorAll('span.er-s[data-sid]').forEach(function (s) {
        if (!hit && norm(s.textContent) === want) hit = s.getAttribute('data-sid');
      });
      if (hit) return hit;
      var texts = runtime.blockTexts(this.c);
      for (var i = 0; i < texts.length; i++) if (norm(texts[i]) === want) return 'p' + i;
      return null;
    }
    markKnown(refId) {
      var self = this;
      this.known[refId] = 1;
      this.c.querySelectorAll('ruby.nx-w').forEach(function (e) {
        if (e.getAttribute('refid') === refId) e.replaceWith(self.wordEl(e.firstChild.nodeValue));
      });
      this.c.querySelectorAll('.current').forEach(function (e) { e.classList.remove('current'); });
    }
  }

  // ---- Bridge to the host page (window._contentViewFrameId is set by the srcdoc) ----
  window.easyreadApi = {
    invokeMethodAsync: function (url, data) {
      try {
        var h = window.parent && window.parent.easyreadHost;
        if (h && h._frameApi) return h._frameApi(window._contentViewFrameId, url, data == null ? '' : String(data));
      } catch (e) { /* host not reachable */ }
      return Promise.resolve('false');
    }
  };

  // ---- Images stored in the .epub archive: "{book}.epub/{entry}" -> readFile -> data: URL ----
  var MIME = { png: 'image/png', jpg: 'image/jpeg', jpeg: 'image/jpeg', gif: 'image/gif', svg: 'image/svg+xml', webp: 'image/webp', bmp: 'image/bmp', avif: 'image/avif' };
  function loadArchiveImages(c) {
    c.querySelectorAll('img, image').forEach(function (img) {
      var attr = img.tagName.toLowerCase() === 'img' ? 'src' : img.hasAttribute('href') ? 'href' : 'xlink:href';
      var src = img.getAttribute(attr);
      if (!src || src.indexOf('.epub/') < 0) return;
      var mime = MIME[(src.split(/[?#]/)[0].split('.').pop() || '').toLowerCase()] || 'application/octet-stream';
      img.setAttribute('data-nx-pending', '');
      img.removeAttribute(attr);
      window.easyreadApi.invokeMethodAsync('/EasyRead/api/readFile', JSON.stringify({ url: src, responseType: 'arraybuffer', mimeType: mime }))
        .then(function (res) {
          var r = JSON.parse(res);
          if (r && r.ok && r.base64) img.setAttribute(attr, 'data:' + mime + ';base64,' + r.base64);
          else console.warn('[NxReader] image not loaded: ' + src, r && r.error);
        })
        .catch(function (e) { console.warn('[NxReader] image not loaded: ' + src, e); })
        .then(function () { img.removeAttribute('data-nx-pending'); });
    });
  }

  window.Annotator = Annotator;
  window.ContentViewBookmarkRuntime = runtime;
  window.encodeCfiString = encodeCfiString;
  window.decodeCfiString = decodeCfiString;
  window.generateEndCFI = function () { var c = container(); return c ? runtime.generateEndCFI(c) : null; };

  var c0 = container();
  if (c0) loadArchiveImages(c0);
})();
