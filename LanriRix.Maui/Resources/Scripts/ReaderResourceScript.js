;(function () {
	'use strict';
	// The app's pushes to the page. `readerResource.request(id, ownershipOnly, visibility,
	// generation, windowRetry)` fetches the operation's packet from
	// https://reader.leggio.invalid/data/<id>, applies it, and settles the operation with
	// /complete/<id>?ok=1&result=true|false|window-missing or ?ok=0&code=<code>.
	// Operations run one after another, in the order the app asked for them.
	var ORIGIN = 'https://reader.leggio.invalid';
	var FETCH_TIMEOUT = 10000;
	var diagnostics = window.readerDiagnostics || { emit: function () { }, record: function () { }, recordError: function () { } };
	var chain = Promise.resolve();
	var stats = { requests: 0, applied: 0, stale: 0, missing: 0, failed: 0, last: null };

	function decode(base64) {
		var binary = atob(base64);
		var bytes = new Uint8Array(binary.length);
		for (var i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
		return JSON.parse(new TextDecoder('utf-8', { fatal: true }).decode(bytes));
	}

	function settle(id, query) {
		return fetch(ORIGIN + '/complete/' + id + query, { cache: 'no-store' }).then(function (response) {
			// 404: the app already settled or dropped a superseded operation, which is no failure.
			if (!response.ok && response.status !== 404) diagnostics.record('resource', { where: 'complete', message: 'completion ' + id + ' answered ' + response.status });
		}, function (error) {
			diagnostics.recordError('complete', error);
		});
	}

	function fail(id, code, error) {
		stats.failed++;
		stats.last = { id: id, result: code };
		if (error) diagnostics.recordError('resource-' + code, error);
		return settle(id, '?ok=0&code=' + code);
	}

	function load(id) {
		var controller = typeof AbortController === 'function' ? new AbortController() : null;
		var timedOut = false;
		var timer = setTimeout(function () { timedOut = true; if (controller) controller.abort(); }, FETCH_TIMEOUT);
		return fetch(ORIGIN + '/data/' + id, { cache: 'no-store', signal: controller ? controller.signal : undefined })
			.then(function (response) {
				if (!response.ok) throw { code: 'resource-status', status: response.status };
				return response.text().then(function (text) {
					try { return JSON.parse(text); }
					catch (error) { throw { code: 'resource-data', error: error }; }
				});
			}, function (error) {
				throw { code: error && error.name === 'AbortError' ? (timedOut ? 'resource-timeout' : 'resource-abort') : 'resource-error', error: error };
			})
			.finally(function () { clearTimeout(timer); });
	}

	// Applies one packet: { value, jump, reset, epoch, Presentation }. value is the base64 JSON of
	// a window of blocks (or null), Presentation the base64 JSON of the presentation state (or
	// null). A window with an epoch answers the page's own window request and is dropped unless
	// that request is still the latest.
	function applyPacket(packet, blocks, state, context) {
		var jump = typeof packet.jump === 'number' ? packet.jump : null;
		context.jump = jump;
		context.hasWindow = blocks !== null;
		if (blocks !== null) {
			var epoch = typeof packet.epoch === 'number' ? packet.epoch : null;
			if (epoch !== null) {
				if (!readerViewport.acceptWindow(epoch)) { stats.stale++; return 'false'; }
			} else readerViewport.invalidateWindows();
			readerWindow.apply(blocks, state ? null : jump);
			readerViewport.windowApplied(epoch, jump);
		}
		if (packet.reset) readerWindow.clearSelection();
		if (state) return readerWindow.present(state, context);
		if (blocks === null && jump !== null) {
			if (!readerViewport.scrollToBlock(jump)) return 'window-missing';
		}
		return 'true';
	}

	function run(id, ownershipOnly, visibility, generation, windowRetry) {
		stats.requests++;
		// Navigation moved on while the app prepared this one: it is settled without being applied.
		if (ownershipOnly) {
			stats.stale++;
			stats.last = { id: id, result: 'false', ownershipOnly: true };
			return settle(id, '?ok=1&result=false');
		}
		return load(id).then(function (packet) {
			var blocks, state;
			try {
				if (!packet || typeof packet !== 'object') throw new TypeError('packet is not an object');
				blocks = typeof packet.value === 'string' ? decode(packet.value) : null;
				state = typeof packet.Presentation === 'string' ? decode(packet.Presentation) : null;
				if (blocks !== null && !Array.isArray(blocks)) throw new TypeError('window value is not an array');
			} catch (error) {
				return fail(id, 'resource-data', error);
			}
			var result;
			try {
				result = applyPacket(packet, blocks, state, { windowRetry: !!windowRetry, visibility: visibility, generation: generation });
			} catch (error) {
				return fail(id, 'renderer-error', error);
			}
			if (result === 'window-missing') stats.missing++;
			else if (result === 'true') stats.applied++;
			stats.last = { id: id, result: result, visibility: visibility, generation: generation, windowRetry: !!windowRetry };
			return settle(id, '?ok=1&result=' + result);
		}, function (problem) {
			return fail(id, problem && problem.code || 'resource-error', problem && problem.error);
		});
	}

	window.readerResource = {
		request: function (id, ownershipOnly, visibility, generation, windowRetry) {
			if (typeof id !== 'number' || !(id > 0) || Math.floor(id) !== id) return false;
			chain = chain.then(function () {
				return run(id, !!ownershipOnly, visibility, generation, !!windowRetry);
			}).catch(function (error) {
				diagnostics.recordError('resource', error);
			});
			// The app's script call returns at once; the outcome arrives through /complete.
			return true;
		},
		diagnostics: function () { return stats; }
	};
})();
