;(function () {
	'use strict';
	// Scrolling on the reader page: scrolls the app asks for (sentence anchors, alignTop,
	// following the reading), the user's own scrolls (`manual`), the visible paragraph once
	// scrolling settles (`viewport`), and new windows of blocks near the edges of the loaded ones
	// (`window`, with epochs so a stale answer is dropped).
	var diagnostics = window.readerDiagnostics || { emit: function () { }, recordError: function () { } };
	var reader = window.readerWindow;
	var windowEpoch = 0;
	var pendingWindow = null;       // { epoch, center, jump, at }
	var lastCenter = null;          // the center of the window last applied
	var lastManual = 0;
	var scrollbarDrag = false;
	var settleTimer = 0;
	var edgeFrame = 0;
	var retryTimer = 0;
	var lastSettledY = null;
	var WINDOW_TIMEOUT = 4000;
	var SCROLL_KEYS = {
		ArrowUp: 1, ArrowDown: 1, PageUp: 1, PageDown: 1, Home: 1, End: 1, ' ': 1, Spacebar: 1
	};

	function emit(kind, data) {
		if (window.readerBridge) readerBridge.emit(kind, data);
	}

	function isInteger(value) {
		return typeof value === 'number' && isFinite(value) && Math.floor(value) === value;
	}

	function blockCount() {
		return typeof window.readerBlockCount === 'number' ? window.readerBlockCount : 0;
	}

	function margin() {
		return Math.max(8, Math.min(innerHeight * 0.08, 48));
	}

	function scrollToY(y) {
		var max = Math.max(0, document.documentElement.scrollHeight - innerHeight);
		y = Math.max(0, Math.min(max, Math.round(y)));
		if (Math.abs(y - scrollY) >= 1) scrollTo({ top: y, behavior: 'instant' });
	}

	// ---- windows of blocks ----

	function requestWindow(center, jump) {
		if (!isInteger(center) || center < 0 || center >= blockCount()) return false;
		var epoch = ++windowEpoch;
		pendingWindow = { epoch: epoch, center: center, jump: !!jump, at: Date.now() };
		emit('window', { center: center, jump: !!jump, epoch: epoch });
		// The app drops a request while the page is hidden; the edges are looked at again later.
		clearTimeout(retryTimer);
		retryTimer = setTimeout(scheduleEdgeCheck, WINDOW_TIMEOUT + 100);
		return true;
	}

	// An answer to a window request is current only for the latest epoch.
	function acceptWindow(epoch) {
		return pendingWindow !== null && pendingWindow.epoch === epoch && windowEpoch === epoch;
	}

	function windowApplied(epoch, center) {
		if (epoch !== null && epoch !== undefined && pendingWindow && pendingWindow.epoch === epoch) {
			lastCenter = pendingWindow.center;
			pendingWindow = null;
		} else if (isInteger(center)) lastCenter = center;
		scheduleEdgeCheck();
	}

	// A window the app sent on its own (with a presentation) makes every open request stale.
	function invalidateWindows() {
		++windowEpoch;
		pendingWindow = null;
	}

	function middleBlock() {
		var entry = reader.entryAtY(innerHeight / 2);
		return entry ? entry.data.Index : null;
	}

	function checkEdges() {
		edgeFrame = 0;
		var range = reader.loadedRange();
		if (!range || document.visibilityState !== 'visible') return;
		if (pendingWindow && Date.now() - pendingWindow.at < WINDOW_TIMEOUT) return;
		pendingWindow = null;
		var reach = Math.max(innerHeight * 1.5, 600);
		var height = document.documentElement.scrollHeight;
		var nearTop = range.first > 0 && scrollY < reach;
		var nearBottom = range.last < blockCount() - 1 && height - (scrollY + innerHeight) < reach;
		if (!nearTop && !nearBottom) return;
		var center = middleBlock();
		// The window around this block is the one already shown: asking again would bring the same.
		if (center === null || center === lastCenter) return;
		requestWindow(center, false);
	}

	function scheduleEdgeCheck() {
		if (!edgeFrame) edgeFrame = requestAnimationFrame(reader.guard('edges', checkEdges));
	}

	function scrollToBlock(index) {
		var entry = reader.entry(index);
		if (!entry) return false;
		if (entry.position === 0 && entry.data.Index === 0) { scrollToY(0); return true; }
		if (index === blockCount() - 1 && entry.position === reader.entries().length - 1 &&
			entry.element.getBoundingClientRect().height <= innerHeight) {
			scrollToY(document.documentElement.scrollHeight);
			return true;
		}
		scrollToY(scrollY + entry.element.getBoundingClientRect().top - margin());
		return true;
	}

	// ---- scrolls the app asks for ----

	function target(state, context) {
		var paragraph = state.scroll;
		// scrollOffset is the sentence start (or, with no sentence there, the offset itself): the
		// anchor ids only say whether the sentence markers are loaded.
		var offset = isInteger(state.scrollOffset) ? state.scrollOffset : 0;
		var jumpEntry = null;
		if (isInteger(context.jump)) {
			jumpEntry = reader.entry(context.jump);
			if (!jumpEntry) return null;
		}
		var entry = reader.entryFor(paragraph, offset);
		if (!entry && jumpEntry && jumpEntry.data.Paragraph === paragraph) {
			entry = jumpEntry;
			offset = Math.max(entry.data.Offset, Math.min(offset, entry.data.Offset + entry.data.Text.length - 1));
		}
		if (!entry) return null;
		var start = reader.marker(state.anchorId);
		return { entry: entry, offset: offset, anchored: !!start && start.entry.data.Paragraph === paragraph };
	}

	function endOf(id, fallback) {
		var end = reader.marker(id);
		if (!end) return fallback;
		return reader.rectAt(end.entry, Math.max(end.offset - end.entry.data.Offset - 1, 0), true).bottom;
	}

	// Scrolls to the presentation's anchor. alignTop puts the sentence at the top; otherwise a
	// sentence already in view stays where it is, and one out of view comes to the top. Following
	// the reading, a sentence near the bottom whose next sentence would fall below the viewport
	// turns the page early.
	function presentScroll(state, context) {
		var found = target(state, context);
		if (!found) return context.hasWindow ? 'false' : 'window-missing';
		var rect = reader.rectAt(found.entry, found.offset - found.entry.data.Offset, false);
		var top = rect.top, bottom = Math.max(rect.bottom, endOf(state.endAnchorId, rect.bottom));
		var space = margin(), height = innerHeight;
		var visible = top >= space / 2 && bottom <= height - space / 2;
		var move = null;
		if (state.alignTop) move = top - space;
		else if (!visible) move = top - space;
		else if (state.followReading && bottom > height * 0.85) {
			var following = endOf(state.followEndAnchorId, null);
			if (following !== null && following > height - space / 2) move = top - space;
		}
		if (move === null || Math.abs(move) < 1) { scheduleEdgeCheck(); return 'true'; }
		scrollToY(scrollY + move);
		var after = reader.rectAt(found.entry, found.offset - found.entry.data.Offset, false);
		// Reported only when the page moved: a followed sentence already in view sends nothing.
		afterFrames(function () {
			report('presented', {
				paragraph: state.scroll, anchorId: state.anchorId === undefined ? null : state.anchorId,
				found: found.anchored, visible: after.top >= 0 && after.top < innerHeight,
				top: after.top, bottom: endOf(state.endAnchorId, after.bottom)
			});
		});
		scheduleEdgeCheck();
		return 'true';
	}

	function afterFrames(action) {
		requestAnimationFrame(function () { requestAnimationFrame(reader.guard('report', action)); });
	}

	// ---- reports ----

	// The paragraph at the top of the viewport and the sentence that starts there or before it.
	function topParagraph() {
		var space = Math.min(margin(), innerHeight - 1);
		var point = reader.pointAt(space);
		if (!point) return null;
		var data = point.entry.data, position = data.Offset + point.offset;
		var anchorId = null, best = -1, entries = reader.entries();
		for (var i = 0; i < entries.length; i++) {
			if (entries[i].data.Paragraph !== data.Paragraph) continue;
			var markers = entries[i].data.Sentences;
			for (var m = 0; m < markers.length; m++) {
				if (/_end$/.test(markers[m].Id)) continue;
				if (markers[m].Offset <= position && markers[m].Offset >= best) { best = markers[m].Offset; anchorId = markers[m].Id; }
			}
		}
		var box = reader.paragraphElement(data.Paragraph).getBoundingClientRect();
		return {
			paragraph: data.Paragraph, anchorId: anchorId, found: anchorId !== null,
			visible: box.bottom > 0 && box.top < innerHeight, top: box.top, bottom: box.bottom
		};
	}

	function report(phase, detail) {
		var range = reader.loadedRange();
		detail = detail || topParagraph() || { paragraph: -1, anchorId: null, found: false, visible: false, top: 0, bottom: 0 };
		emit('viewport', {
			phase: phase,
			paragraph: isInteger(detail.paragraph) ? detail.paragraph : -1,
			anchorId: typeof detail.anchorId === 'string' ? detail.anchorId : null,
			found: !!detail.found,
			visible: !!detail.visible,
			top: Math.round(detail.top || 0),
			bottom: Math.round(detail.bottom || 0),
			height: innerHeight,
			scrollY: Math.round(scrollY),
			firstParagraph: range ? range.firstParagraph : -1,
			lastParagraph: range ? range.lastParagraph : -1,
			blocks: range ? range.blocks : 0
		});
	}

	function settled() {
		settleTimer = 0;
		reader.remember();
		if (lastSettledY !== null && Math.abs(scrollY - lastSettledY) < 1) return;
		lastSettledY = scrollY;
		report('settled-500ms');
		diagnostics.emit('scroll-settled', { scrollY: Math.round(scrollY), height: document.documentElement.scrollHeight });
	}

	// ---- the user's scrolls ----

	function manual(source) {
		var now = Date.now();
		if (now - lastManual < 400) return;
		lastManual = now;
		emit('manual', { source: source, scrollY: Math.round(scrollY) });
	}

	addEventListener('wheel', function () { manual('wheel'); }, { passive: true });
	addEventListener('touchmove', function () { manual('touchmove'); }, { passive: true });
	addEventListener('keydown', reader.guard('keys', function (event) {
		if (!SCROLL_KEYS[event.key] || event.altKey || event.metaKey) return;
		var target = event.target;
		var onParagraph = target && target.matches && target.matches('span[data-paragraph]');
		// Space on a focused paragraph activates it rather than scrolling.
		if (event.key === ' ' && onParagraph && !reader.state().selectionMode) return;
		manual('keydown');
		if (event.ctrlKey && (event.key === 'Home' || event.key === 'End')) {
			var index = event.key === 'Home' ? 0 : blockCount() - 1;
			if (index >= 0 && !reader.entry(index)) {
				event.preventDefault();
				requestWindow(index, true);
			}
		}
	}));
	function pointerDown(event) {
		// A press on the page's own scrollbar: the root element is the target, or the point is
		// past the client area.
		var root = document.documentElement;
		scrollbarDrag = event.target === root || event.clientX >= root.clientWidth || event.clientY >= root.clientHeight;
	}
	addEventListener('pointerdown', pointerDown, true);
	addEventListener('mousedown', pointerDown, true);
	addEventListener('pointerup', function () { scrollbarDrag = false; }, true);
	addEventListener('mouseup', function () { scrollbarDrag = false; }, true);
	addEventListener('pointercancel', function () { scrollbarDrag = false; }, true);

	addEventListener('scroll', function () {
		if (scrollbarDrag) manual('scrollbar');
		clearTimeout(settleTimer);
		settleTimer = setTimeout(reader.guard('settle', settled), 500);
		scheduleEdgeCheck();
	}, { passive: true });
	document.addEventListener('visibilitychange', function () {
		if (document.visibilityState === 'visible') scheduleEdgeCheck();
	});
	addEventListener('resize', scheduleEdgeCheck);

	window.readerViewport = {
		requestWindow: requestWindow,
		acceptWindow: acceptWindow,
		windowApplied: windowApplied,
		invalidateWindows: invalidateWindows,
		scrollToBlock: scrollToBlock,
		presentScroll: presentScroll,
		report: report,
		checkEdges: scheduleEdgeCheck,
		diagnostics: function () {
			return { epoch: windowEpoch, pending: pendingWindow, lastCenter: lastCenter };
		}
	};
})();
