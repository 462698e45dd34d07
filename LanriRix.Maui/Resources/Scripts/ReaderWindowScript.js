;(function () {
	'use strict';
	// The reader page's text: the window of blocks the app sends (TextWindow blocks with their
	// sentence markers), grouped by paragraph into focusable span[role=button] elements, the
	// spoken sentence and word highlight, taps, double taps, and text selection in paragraph
	// coordinates (block Offset + offset inside the block).
	var diagnostics = window.readerDiagnostics || { emit: function () { }, recordError: function () { } };
	var root = document.getElementById('reader');
	var entries = [];                 // loaded blocks in order: { data, element, paragraph }
	var byIndex = new Map();          // block Index -> entry
	var byParagraph = new Map();      // paragraph -> [entries]
	var paragraphElements = new Map();// paragraph -> span[role=button]
	var markers = new Map();          // sentence marker Id -> { entry, offset }
	var selectionMode = false;
	var label = '';
	var font = parseFloat(getComputedStyle(document.body).fontSize) || 16;
	var dark = isDarkColor(getComputedStyle(document.body).backgroundColor);
	var highlight = { paragraph: -1, offset: 0, length: 0 };
	var ranges = { paragraph: -1, sentence: null, word: null };
	var lastSelection = null;
	var selectionTimer = 0;
	var renders = 0;

	var style = document.createElement('style');
	style.textContent =
		'#reader>span[data-paragraph]{display:block;margin:0 0 .75em;border-radius:2px;cursor:default}' +
		'#reader.selecting,#reader.selecting *{user-select:text;-webkit-user-select:text;cursor:text}' +
		'#reader .reader-sentence{background:rgba(255,190,0,.18);border-radius:2px}' +
		'html.reader-dark #reader .reader-sentence{background:rgba(255,214,102,.16)}' +
		'#reader mark.reader-word{text-decoration-thickness:2px;text-underline-offset:.18em}';
	document.head.appendChild(style);

	function isDarkColor(color) {
		var parts = /rgba?\((\d+),\s*(\d+),\s*(\d+)/.exec(color || '');
		if (!parts) return false;
		return (+parts[1] * 299 + +parts[2] * 587 + +parts[3] * 114) / 1000 < 128;
	}

	function emit(kind, data) {
		if (window.readerBridge) readerBridge.emit(kind, data);
	}

	function isInteger(value) {
		return typeof value === 'number' && isFinite(value) && Math.floor(value) === value;
	}

	// ---- window of blocks ----

	function normalize(payload) {
		if (!Array.isArray(payload)) throw new TypeError('window payload is not an array');
		var blocks = [];
		for (var i = 0; i < payload.length; i++) {
			var block = payload[i];
			if (!block || !isInteger(block.Index) || !isInteger(block.Paragraph) || !isInteger(block.Offset) ||
				typeof block.Text !== 'string') throw new TypeError('window block ' + i + ' is malformed');
			blocks.push({
				Index: block.Index, Paragraph: block.Paragraph, Offset: block.Offset, Text: block.Text,
				Sentences: Array.isArray(block.Sentences) ? block.Sentences.filter(function (marker) {
					return marker && typeof marker.Id === 'string' && isInteger(marker.Offset);
				}) : []
			});
		}
		blocks.sort(function (a, b) { return a.Index - b.Index; });
		return blocks;
	}

	function build(blocks) {
		entries = []; byIndex = new Map(); byParagraph = new Map(); paragraphElements = new Map(); markers = new Map();
		var fragment = document.createDocumentFragment();
		var current = null, currentParagraph = null;
		for (var i = 0; i < blocks.length; i++) {
			var data = blocks[i];
			if (current === null || currentParagraph !== data.Paragraph) {
				currentParagraph = data.Paragraph;
				current = document.createElement('span');
				current.setAttribute('role', 'button');
				current.tabIndex = 0;
				current.dataset.paragraph = String(data.Paragraph);
				if (label) current.setAttribute('aria-description', label);
				paragraphElements.set(data.Paragraph, current);
				byParagraph.set(data.Paragraph, []);
				fragment.appendChild(current);
			}
			var element = document.createElement('span');
			element.dataset.block = String(data.Index);
			element.dataset.offset = String(data.Offset);
			current.appendChild(element);
			var entry = { data: data, element: element, paragraph: current, position: entries.length };
			entries.push(entry);
			byIndex.set(data.Index, entry);
			byParagraph.get(data.Paragraph).push(entry);
			for (var m = 0; m < data.Sentences.length; m++)
				markers.set(data.Sentences[m].Id, { entry: entry, offset: data.Sentences[m].Offset });
		}
		ranges = computeRanges(highlight);
		for (var e = 0; e < entries.length; e++) renderBlock(entries[e]);
		root.replaceChildren(fragment);
	}

	// Draws one block: its text cut at the sentence markers (empty anchor spans with the marker
	// ids), the spoken sentence (span.reader-sentence) and the spoken word (mark.reader-word).
	function renderBlock(entry) {
		var data = entry.data, text = data.Text, length = text.length, base = data.Offset;
		var cuts = [0, length], at = new Map();
		for (var i = 0; i < data.Sentences.length; i++) {
			var marker = data.Sentences[i];
			var position = Math.max(0, Math.min(length, marker.Offset - base));
			cuts.push(position);
			if (!at.has(position)) at.set(position, []);
			at.get(position).push(marker);
		}
		var sentence = null, word = null;
		if (ranges.paragraph === data.Paragraph) {
			sentence = clipRange(ranges.sentence, base, length);
			word = clipRange(ranges.word, base, length);
		}
		if (sentence) cuts.push(sentence[0], sentence[1]);
		if (word) cuts.push(word[0], word[1]);
		cuts = cuts.sort(function (a, b) { return a - b; }).filter(function (value, index, all) {
			return index === 0 || value !== all[index - 1];
		});
		var fragment = document.createDocumentFragment();
		for (var c = 0; c < cuts.length; c++) {
			var start = cuts[c];
			var here = at.get(start);
			if (here) {
				// An end marker comes before a start marker at the same position.
				here.sort(function (a, b) { return (isEnd(b) ? 1 : 0) - (isEnd(a) ? 1 : 0); });
				for (var h = 0; h < here.length; h++) {
					var anchor = document.createElement('span');
					anchor.id = here[h].Id;
					anchor.dataset.anchor = isEnd(here[h]) ? 'end' : 'start';
					fragment.appendChild(anchor);
				}
			}
			if (c + 1 >= cuts.length) break;
			var end = cuts[c + 1];
			var node = document.createTextNode(text.slice(start, end));
			var inSentence = sentence && start >= sentence[0] && end <= sentence[1];
			var inWord = word && start >= word[0] && end <= word[1];
			if (inWord) {
				var mark = document.createElement('mark');
				mark.className = inSentence ? 'reader-word reader-sentence' : 'reader-word';
				mark.appendChild(node);
				node = mark;
			} else if (inSentence) {
				var span = document.createElement('span');
				span.className = 'reader-sentence';
				span.appendChild(node);
				node = span;
			}
			fragment.appendChild(node);
		}
		entry.element.replaceChildren(fragment);
		renders++;
	}

	function isEnd(marker) { return /_end$/.test(marker.Id); }

	function clipRange(range, base, length) {
		if (!range) return null;
		var start = Math.max(range[0] - base, 0), end = Math.min(range[1] - base, length);
		return end > start ? [start, end] : null;
	}

	// ---- highlight ----

	function computeRanges(value) {
		if (!value || value.paragraph < 0 || !byParagraph.has(value.paragraph))
			return { paragraph: value ? value.paragraph : -1, sentence: null, word: null };
		var paragraph = value.paragraph, offset = value.offset;
		// Sentence ids are "<paragraph>_<index>" at the start and "<paragraph>_<index>_end" at the
		// end; a boundary outside the loaded blocks is open on that side.
		var starts = {}, ends = {}, seen = [];
		var list = byParagraph.get(paragraph);
		for (var i = 0; i < list.length; i++) {
			var sentences = list[i].data.Sentences;
			for (var s = 0; s < sentences.length; s++) {
				var parts = /^(\d+)_(\d+)(_end)?$/.exec(sentences[s].Id);
				if (!parts || +parts[1] !== paragraph) continue;
				var key = parts[2];
				if (parts[3]) ends[key] = sentences[s].Offset; else starts[key] = sentences[s].Offset;
				if (seen.indexOf(key) < 0) seen.push(key);
			}
		}
		var sentence = null;
		for (var k = 0; k < seen.length; k++) {
			var from = seen[k] in starts ? starts[seen[k]] : -Infinity;
			var to = seen[k] in ends ? ends[seen[k]] : Infinity;
			if (offset >= from && offset < to) { sentence = [from, to]; break; }
		}
		// The whitespace that ends a sentence is not tinted.
		if (sentence && isFinite(sentence[1]))
			while (sentence[1] - 1 > sentence[0] && sentence[1] - 1 > offset && /\s/.test(charAt(list, sentence[1] - 1))) sentence[1]--;
		var word = value.length > 0 ? [offset, offset + value.length] : null;
		return { paragraph: paragraph, sentence: sentence, word: word };
	}

	function charAt(list, offset) {
		for (var i = 0; i < list.length; i++) {
			var data = list[i].data;
			if (offset >= data.Offset && offset < data.Offset + data.Text.length) return data.Text.charAt(offset - data.Offset);
		}
		return '';
	}

	function sameRange(a, b) {
		return a === b || (!!a && !!b && a[0] === b[0] && a[1] === b[1]);
	}

	function touched(range, paragraph, into) {
		if (!range || !byParagraph.has(paragraph)) return;
		var list = byParagraph.get(paragraph);
		for (var i = 0; i < list.length; i++) {
			var data = list[i].data;
			if (range[0] < data.Offset + data.Text.length && range[1] > data.Offset && into.indexOf(list[i]) < 0)
				into.push(list[i]);
		}
	}

	function setHighlight(paragraph, offset, length) {
		paragraph = isInteger(paragraph) ? paragraph : -1;
		offset = isInteger(offset) && offset > 0 ? offset : 0;
		length = isInteger(length) && length > 0 ? length : 0;
		highlight = { paragraph: paragraph, offset: offset, length: length };
		var next = computeRanges(highlight);
		if (next.paragraph === ranges.paragraph && sameRange(next.sentence, ranges.sentence) && sameRange(next.word, ranges.word))
			return false;
		var dirty = [];
		touched(ranges.sentence, ranges.paragraph, dirty);
		touched(ranges.word, ranges.paragraph, dirty);
		touched(next.sentence, next.paragraph, dirty);
		touched(next.word, next.paragraph, dirty);
		ranges = next;
		if (!dirty.length) return true;
		var saved = saveSelection();
		for (var i = 0; i < dirty.length; i++) renderBlock(dirty[i]);
		restoreSelection(saved);
		return true;
	}

	// ---- positions: DOM <-> block text ----

	function textNodes(element) {
		var walker = document.createTreeWalker(element, NodeFilter.SHOW_TEXT), nodes = [], node;
		while ((node = walker.nextNode())) nodes.push(node);
		return nodes;
	}

	// A DOM point for a character position inside a block. A start point prefers the start of the
	// next text node over the end of the previous one.
	function domPoint(entry, position, preferNext) {
		var nodes = textNodes(entry.element), total = 0;
		for (var i = 0; i < nodes.length; i++) {
			var length = nodes[i].data.length;
			if (preferNext ? position < total + length : position <= total + length)
				return { node: nodes[i], offset: Math.max(0, position - total) };
			total += length;
		}
		if (nodes.length) return { node: nodes[nodes.length - 1], offset: nodes[nodes.length - 1].data.length };
		return { node: entry.element, offset: 0 };
	}

	// The block and character position of a DOM point. Outside every block, a start snaps to the
	// next block's start and an end to the previous block's end.
	function locate(node, offset, isEnd) {
		if (!node || !entries.length) return null;
		var range = document.createRange();
		var candidate = null;
		for (var i = 0; i < entries.length; i++) {
			var entry = entries[i], comparison;
			range.selectNodeContents(entry.element);
			try { comparison = range.comparePoint(node, offset); } catch (error) { return null; }
			if (comparison === 0) {
				var inner = document.createRange();
				inner.setStart(entry.element, 0);
				inner.setEnd(node, offset);
				return { entry: entry, offset: Math.min(inner.toString().length, entry.data.Text.length) };
			}
			if (comparison < 0) return isEnd ? candidate : { entry: entry, offset: 0 };
			candidate = { entry: entry, offset: entry.data.Text.length };
		}
		return isEnd ? candidate : null;
	}

	function rectAt(entry, position, fromEnd) {
		var text = entry.data.Text;
		if (!text.length) return entry.element.getBoundingClientRect();
		var i = Math.max(0, Math.min(position, text.length - 1));
		// Whitespace at a line break can sit on the line before; the nearest visible character
		// gives the line that shows the position.
		for (var step = 0; step < 64 && /\s/.test(text[i]); step++) {
			var next = fromEnd ? i - 1 : i + 1;
			if (next < 0 || next >= text.length) break;
			i = next;
		}
		var range = document.createRange();
		var a = domPoint(entry, i, true), b = domPoint(entry, i + 1, false);
		try {
			range.setStart(a.node, a.offset);
			range.setEnd(b.node, b.offset);
		} catch (error) {
			return entry.element.getBoundingClientRect();
		}
		var rects = range.getClientRects();
		for (var r = 0; r < rects.length; r++) if (rects[r].height > 0) return rects[r];
		return entry.element.getBoundingClientRect();
	}

	// The block at a viewport y: blocks are stacked in order, so a binary search finds the first
	// whose bottom is below y.
	function entryAtY(y) {
		if (!entries.length) return null;
		var low = 0, high = entries.length - 1, found = entries.length - 1;
		while (low <= high) {
			var middle = (low + high) >> 1;
			var rect = entries[middle].element.getBoundingClientRect();
			if (rect.bottom > y) { found = middle; high = middle - 1; } else low = middle + 1;
		}
		return entries[found];
	}

	function pointAt(y) {
		var box = root.getBoundingClientRect();
		var x = Math.max(box.left + 2, Math.min(box.left + 4, innerWidth - 1));
		var range = document.caretRangeFromPoint ? document.caretRangeFromPoint(x, y) : null;
		var point = range ? locate(range.startContainer, range.startOffset, false) : null;
		if (!point) {
			var entry = entryAtY(y);
			point = entry ? { entry: entry, offset: 0 } : null;
		}
		return point;
	}

	// What is at the top of the viewport, to keep it there across a window swap, a font change or
	// a resize.
	function captureAnchor() {
		var entry = entryAtY(1);
		if (!entry) return null;
		var box = entry.element.getBoundingClientRect();
		var anchor = { index: entry.data.Index, offset: 0, top: box.top, block: true };
		if (box.top < 0) {
			var point = pointAt(Math.min(4, innerHeight - 1));
			if (point && point.entry === entry) {
				var rect = rectAt(entry, point.offset, false);
				anchor = { index: entry.data.Index, offset: point.offset, top: rect.top, block: false };
			}
		}
		return anchor;
	}

	function restoreAnchor(anchor) {
		if (!anchor) return false;
		var entry = byIndex.get(anchor.index);
		if (!entry) return false;
		var top = anchor.block ? entry.element.getBoundingClientRect().top : rectAt(entry, anchor.offset, false).top;
		if (Math.abs(top - anchor.top) >= 1) scrollTo({ top: scrollY + top - anchor.top, behavior: 'instant' });
		return true;
	}

	// ---- selection ----

	function currentSelection() {
		var selection = getSelection();
		if (!selection || !selection.rangeCount || selection.isCollapsed) return null;
		var range = selection.getRangeAt(0);
		if (!range.intersectsNode(root)) return null;
		var start = locate(range.startContainer, range.startOffset, false);
		var end = locate(range.endContainer, range.endOffset, true);
		if (!start || !end) return null;
		// A start at the very end of a paragraph moves to the next one, an end at the very start of
		// a paragraph back to the previous one.
		if (start.offset >= start.entry.data.Text.length && start.entry.position + 1 < entries.length &&
			entries[start.entry.position + 1].data.Paragraph !== start.entry.data.Paragraph)
			start = { entry: entries[start.entry.position + 1], offset: 0 };
		if (end.offset === 0 && end.entry.position > 0 &&
			entries[end.entry.position - 1].data.Paragraph !== end.entry.data.Paragraph) {
			var previous = entries[end.entry.position - 1];
			end = { entry: previous, offset: previous.data.Text.length };
		}
		var result = {
			paragraph: start.entry.data.Paragraph,
			offset: start.entry.data.Offset + start.offset,
			endParagraph: end.entry.data.Paragraph,
			endOffset: end.entry.data.Offset + end.offset
		};
		if (result.endParagraph < result.paragraph ||
			(result.endParagraph === result.paragraph && result.endOffset <= result.offset)) return null;
		return result;
	}

	function saveSelection() {
		if (!selectionMode) return null;
		var selection = getSelection();
		if (!selection || !selection.rangeCount || selection.isCollapsed) return null;
		var range = selection.getRangeAt(0);
		var start = locate(range.startContainer, range.startOffset, false);
		var end = locate(range.endContainer, range.endOffset, true);
		if (!start || !end) return null;
		return { start: [start.entry.data.Index, start.offset], end: [end.entry.data.Index, end.offset] };
	}

	function restoreSelection(saved) {
		if (!saved || !selectionMode) return;
		var start = byIndex.get(saved.start[0]), end = byIndex.get(saved.end[0]);
		if (!start || !end) return;
		var a = domPoint(start, saved.start[1], true), b = domPoint(end, saved.end[1], false);
		try { getSelection().setBaseAndExtent(a.node, a.offset, b.node, b.offset); } catch (error) { }
	}

	function clearSelection() {
		var selection = getSelection();
		if (selection && selection.rangeCount) selection.removeAllRanges();
	}

	function reportSelection() {
		selectionTimer = 0;
		if (!selectionMode) { lastSelection = null; return; }
		var value = currentSelection();
		if (!value) {
			if (lastSelection !== null) { lastSelection = null; emit('selection-cleared', {}); }
			return;
		}
		var key = value.paragraph + ':' + value.offset + '-' + value.endParagraph + ':' + value.endOffset;
		if (key === lastSelection) return;
		lastSelection = key;
		emit('selection', value);
	}

	document.addEventListener('selectionchange', function () {
		if (!selectionMode && lastSelection === null) return;
		clearTimeout(selectionTimer);
		selectionTimer = setTimeout(guard('selection', reportSelection), 150);
	});
	document.addEventListener('copy', function () {
		if (!selectionMode || !currentSelection()) return;
		// The copy itself is the browser's; the app is told once it has happened.
		setTimeout(function () { emit('copied', {}); }, 0);
	});

	function setSelection(enabled, text) {
		if (typeof text === 'string' && text !== label) {
			label = text;
			paragraphElements.forEach(function (element) {
				if (label) element.setAttribute('aria-description', label);
				else element.removeAttribute('aria-description');
			});
		}
		enabled = !!enabled;
		if (enabled === selectionMode) return;
		selectionMode = enabled;
		root.classList.toggle('selecting', enabled);
		if (!enabled) {
			lastSelection = null;
			clearSelection();
		}
	}

	// ---- taps ----

	function paragraphOf(target) {
		var element = target && target.nodeType === 1 ? target : target && target.parentElement;
		element = element && element.closest ? element.closest('span[data-paragraph]') : null;
		return element && root.contains(element) ? +element.dataset.paragraph : null;
	}

	root.addEventListener('click', guard('click', function (event) {
		if (selectionMode || event.detail > 1) return;
		var paragraph = paragraphOf(event.target);
		if (paragraph !== null) emit('tap', { paragraph: paragraph });
	}));
	root.addEventListener('dblclick', guard('dblclick', function (event) {
		if (selectionMode) return;
		var paragraph = paragraphOf(event.target);
		if (paragraph !== null) emit('activate', { paragraph: paragraph });
	}));
	root.addEventListener('keydown', guard('keydown', function (event) {
		if (selectionMode || event.altKey || event.ctrlKey || event.metaKey) return;
		if (event.key !== 'Enter' && event.key !== ' ') return;
		var target = event.target;
		if (!target || !target.matches || !target.matches('span[data-paragraph]')) return;
		event.preventDefault();
		emit('activate', { paragraph: +target.dataset.paragraph });
	}));

	function guard(where, action) {
		return function () {
			try { return action.apply(this, arguments); }
			catch (error) { diagnostics.recordError(where, error); }
		};
	}

	// ---- presentation ----

	function setDark(value) {
		dark = !!value;
		document.body.style.background = dark ? '#1c1c1e' : 'white';
		document.body.style.color = dark ? 'white' : 'black';
		document.documentElement.classList.toggle('reader-dark', dark);
		document.documentElement.style.colorScheme = dark ? 'dark' : 'light';
	}

	function setFont(value, keepPosition) {
		if (typeof value !== 'number' || !(value > 0) || value === font) return false;
		var anchor = keepPosition ? captureAnchor() : null;
		font = value;
		document.body.style.fontSize = value + 'px';
		if (anchor) restoreAnchor(anchor);
		return true;
	}

	// Applies a presentation state from the app. The answer is the operation's result: 'true',
	// 'false', or 'window-missing' when the scroll target is not loaded and the packet brought no
	// window (the app then sends one).
	function present(state, context) {
		context = context || {};
		if (!state || typeof state !== 'object') throw new TypeError('presentation state is missing');
		if (typeof state.selectionMode === 'boolean') setSelection(state.selectionMode);
		var scrolling = isInteger(state.scroll);
		var fontChanged = setFont(state.font, !scrolling);
		if (typeof state.dark === 'boolean' && state.dark !== dark) setDark(state.dark);
		setHighlight(state.paragraph, state.offset, state.length);
		if (state.resetSelection) clearSelection();
		var result = 'true';
		if (scrolling) result = window.readerViewport ? readerViewport.presentScroll(state, context) : 'false';
		if (state.focusAnchor && !selectionMode && result === 'true') {
			var element = scrolling ? paragraphElements.get(state.scroll) : paragraphElements.get(highlight.paragraph);
			if (element) element.focus({ preventScroll: true });
		}
		if (scrolling || fontChanged) remember();
		return result;
	}

	// Replaces the window of blocks. With a jump the page shows that block; without one it keeps
	// what is at the top of the viewport.
	function apply(payload, jump) {
		var blocks = normalize(payload);
		var anchor = isInteger(jump) ? null : captureAnchor();
		var saved = saveSelection();
		build(blocks);
		restoreSelection(saved);
		if (isInteger(jump)) {
			if (window.readerViewport) readerViewport.scrollToBlock(jump);
		} else if (anchor && !restoreAnchor(anchor) && entries.length) {
			scrollTo({ top: 0, behavior: 'instant' });
		}
		remember();
		if (window.readerViewport) readerViewport.checkEdges();
		return true;
	}

	// What was at the top while the page was still. A resize has already laid the page out anew
	// when its event arrives, so the anchor is taken beforehand: when scrolling settles and after
	// every window or presentation change.
	var stillAnchor = null, resizeTimer = 0, lastWidth = innerWidth;
	function remember() {
		try { stillAnchor = captureAnchor(); } catch (error) { stillAnchor = null; }
	}
	window.addEventListener('resize', function () {
		if (innerWidth === lastWidth) return;
		lastWidth = innerWidth;
		clearTimeout(resizeTimer);
		resizeTimer = setTimeout(guard('resize', function () {
			if (stillAnchor) restoreAnchor(stillAnchor);
		}), 50);
	});

	function markerPosition(id) {
		return typeof id === 'string' && markers.has(id) ? markers.get(id) : null;
	}

	function entryFor(paragraph, offset) {
		var list = byParagraph.get(paragraph);
		if (!list) return null;
		for (var i = 0; i < list.length; i++) {
			var data = list[i].data;
			if (offset >= data.Offset && offset < data.Offset + data.Text.length) return list[i];
		}
		return null;
	}

	var reader = window.readerWindow || (window.readerWindow = {});
	reader.apply = apply;
	reader.setSelection = setSelection;
	reader.present = present;
	reader.setHighlight = setHighlight;
	reader.clearSelection = clearSelection;
	reader.selection = currentSelection;
	reader.entries = function () { return entries; };
	reader.entry = function (index) { return byIndex.get(index) || null; };
	reader.entryFor = entryFor;
	reader.entryAtY = entryAtY;
	reader.paragraphElement = function (paragraph) { return paragraphElements.get(paragraph) || null; };
	reader.marker = markerPosition;
	reader.rectAt = rectAt;
	reader.pointAt = pointAt;
	reader.captureAnchor = captureAnchor;
	reader.restoreAnchor = restoreAnchor;
	reader.guard = guard;
	reader.remember = remember;
	reader.loadedRange = function () {
		return entries.length ? {
			first: entries[0].data.Index, last: entries[entries.length - 1].data.Index,
			firstParagraph: entries[0].data.Paragraph, lastParagraph: entries[entries.length - 1].data.Paragraph,
			blocks: entries.length
		} : null;
	};
	reader.state = function () {
		return { selectionMode: selectionMode, font: font, dark: dark, highlight: highlight, label: label };
	};
	reader.diagnostics = function () {
		var range = reader.loadedRange();
		return {
			blocks: entries.length, first: range ? range.first : null, last: range ? range.last : null,
			selectionMode: selectionMode, font: font, dark: dark, highlight: highlight.paragraph, renders: renders
		};
	};
})();
