;(function () {
	'use strict';
	// Diagnostics of the reader page: a few lifecycle reports to the app (`reader://diagnostic`)
	// and the store of script failures that the app drains with
	// `readerWindow.readFailures()` and `readerWindow.acknowledgeFailures(id, document)`.
	// It runs first, so the failure store exists even when a later script breaks.
	var documentId = Date.now().toString(36) + '-' + Math.random().toString(36).slice(2, 10);
	var started = Date.now();
	var failures = [];
	var nextFailure = 1;
	var dropped = 0;
	var signalledAt = 0;
	var errorReports = 0;
	var lastSent = {};
	var MAX_FAILURES = 50;
	var MAX_ERROR_REPORTS = 5;
	// The shortest gap between two reports of one kind (and key); 0 means no limit.
	var GAPS = {
		boot: 0, heartbeat: 55000, error: 0, rejection: 0, visibility: 0, pageshow: 0, pagehide: 0,
		resize: 10000, focus: 5000, 'scroll-settled': 30000
	};

	function clip(value, length) {
		if (value === undefined || value === null) return null;
		var text = String(value);
		return text.length > length ? text.slice(0, length) + '\u2026' : text;
	}

	function bridge() {
		return window.readerBridge && typeof window.readerBridge.emit === 'function' ? window.readerBridge : null;
	}

	function emit(kind, detail, key) {
		var target = bridge();
		if (!target || !Object.prototype.hasOwnProperty.call(GAPS, kind)) return false;
		var now = Date.now();
		var slot = key === undefined ? kind : kind + ':' + key;
		var gap = GAPS[kind];
		if (gap && lastSent[slot] !== undefined && now - lastSent[slot] < gap) return false;
		lastSent[slot] = now;
		var data = { kind: kind, document: documentId, uptimeMs: now - started, visibility: document.visibilityState };
		if (detail) for (var name in detail)
			if (Object.prototype.hasOwnProperty.call(detail, name) && !(name in data)) data[name] = detail[name];
		// The app drops diagnostics over 6000 characters.
		if (JSON.stringify(data).length > 5000)
			data = { kind: kind, document: documentId, uptimeMs: now - started, truncated: true };
		try { target.emit('diagnostic', data); } catch (error) { return false; }
		return true;
	}

	function signal() {
		var target = bridge();
		if (!target || !failures.length) return;
		// One signal until the app acknowledges; a signal that got no drain is repeated after 30 s.
		if (signalledAt && Date.now() - signalledAt < 30000) return;
		signalledAt = Date.now();
		try { target.emit('failure', { count: failures.length, document: documentId }); } catch (error) { }
	}

	function record(kind, info) {
		info = info || {};
		var failure = {
			id: nextFailure++,
			document: documentId,
			kind: clip(kind, 40) || 'error',
			message: clip(info.message, 1000) || '',
			source: clip(info.source, 300),
			line: typeof info.line === 'number' ? info.line : null,
			column: typeof info.column === 'number' ? info.column : null,
			stack: clip(info.stack, 2000),
			where: clip(info.where, 100),
			atMs: Date.now() - started,
			time: new Date().toISOString()
		};
		failures.push(failure);
		if (failures.length > MAX_FAILURES) { failures.shift(); dropped++; }
		if (errorReports < MAX_ERROR_REPORTS) {
			errorReports++;
			emit(kind === 'rejection' ? 'rejection' : 'error', {
				failure: failure.id, failureKind: failure.kind, message: clip(failure.message, 300),
				source: clip(failure.source, 200), line: failure.line, column: failure.column, where: failure.where
			});
		}
		signal();
		return failure.id;
	}

	function recordError(where, error) {
		var isError = error && typeof error === 'object';
		return record('internal', {
			where: where,
			message: isError ? (error.name ? error.name + ': ' : '') + error.message : String(error),
			stack: isError ? error.stack : null
		});
	}

	function readFailures() {
		// At most 20 at a time: the app acknowledges the last one it read, and the rest are
		// signalled again afterwards.
		return failures.slice(0, 20);
	}

	function acknowledgeFailures(identity, owner) {
		if (owner !== documentId || typeof identity !== 'number') return false;
		failures = failures.filter(function (failure) { return failure.id > identity; });
		signalledAt = 0;
		if (failures.length) setTimeout(signal, 1000);
		return true;
	}

	window.addEventListener('error', function (event) {
		var error = event.error;
		record('error', {
			message: event.message || (error && error.message) || 'error',
			source: event.filename, line: event.lineno, column: event.colno,
			stack: error && error.stack
		});
	});
	window.addEventListener('unhandledrejection', function (event) {
		var reason = event.reason;
		record('rejection', {
			message: reason && typeof reason === 'object' ? (reason.name ? reason.name + ': ' : '') + reason.message : String(reason),
			stack: reason && reason.stack
		});
	});
	document.addEventListener('securitypolicyviolation', function (event) {
		record('csp', {
			message: 'blocked ' + event.violatedDirective + ' ' + (event.blockedURI || ''),
			source: event.sourceFile, line: event.lineNumber, column: event.columnNumber
		});
	});
	document.addEventListener('visibilitychange', function () {
		emit('visibility', { state: document.visibilityState });
	});
	window.addEventListener('pageshow', function (event) { emit('pageshow', { persisted: !!event.persisted }); });
	window.addEventListener('pagehide', function (event) { emit('pagehide', { persisted: !!event.persisted }); });
	window.addEventListener('focus', function () { emit('focus', { focused: true }, 'in'); });
	window.addEventListener('blur', function () { emit('focus', { focused: false }, 'out'); });
	var resizeTimer = 0;
	window.addEventListener('resize', function () {
		clearTimeout(resizeTimer);
		resizeTimer = setTimeout(function () {
			emit('resize', { width: innerWidth, height: innerHeight, ratio: devicePixelRatio });
		}, 700);
	});

	function pageState() {
		var state = { scrollY: Math.round(scrollY), width: innerWidth, height: innerHeight, failures: failures.length };
		try { if (window.readerBridge && readerBridge.diagnostics) state.bridge = readerBridge.diagnostics(); } catch (error) { }
		try { if (window.readerWindow && readerWindow.diagnostics) state.window = readerWindow.diagnostics(); } catch (error) { }
		return state;
	}

	setInterval(function () {
		if (document.visibilityState === 'visible') emit('heartbeat', pageState());
	}, 60000);

	function boot() {
		var state = pageState();
		state.blocks = typeof window.readerBlockCount === 'number' ? window.readerBlockCount : null;
		state.language = document.documentElement.lang;
		state.ratio = devicePixelRatio;
		state.userAgent = clip(navigator.userAgent, 200);
		emit('boot', state);
	}
	if (document.readyState === 'complete') setTimeout(boot, 0);
	else window.addEventListener('load', function () { setTimeout(boot, 0); }, { once: true });

	window.readerDiagnostics = {
		document: documentId,
		emit: emit,
		record: record,
		recordError: recordError,
		failures: function () { return { pending: failures.length, dropped: dropped, next: nextFailure }; }
	};
	var reader = window.readerWindow || (window.readerWindow = {});
	reader.readFailures = readFailures;
	reader.acknowledgeFailures = acknowledgeFailures;
})();
