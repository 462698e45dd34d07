/*
 * Plays mono 32-bit float PCM on Windows by feeding a MediaPlayer from a MediaStreamSource that
 * pulls samples on demand. Append and AppendSilence push frames into either a chunk queue or a
 * single direct-mode slot, and SampleRequested handlers pull them out again. The gate lock guards
 * all of this shared state, and handlers wait for new data on a TaskCompletionSource that is
 * swapped on every signal. Native player work is marshalled through native.Post. Position changes
 * advance playedFrames, which releases queued boundary callbacks. Stop tears everything down,
 * Finish marks the end of input, and the drained and failure notifications each fire at most once.
 */
using System.Diagnostics;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace LanriRix.Maui;

sealed class WindowsPcmPlayer : IPortablePcmPlayer
{
	/// <summary>
	/// The gate lock guards every mutable field below. In direct mode it also serves as the Monitor
	/// on which Append blocks until the slot frees or the backlog shrinks.
	/// </summary>
	readonly MediaStreamSource stream;
	readonly MediaSource source;
	readonly object gate = new();
	readonly NativePlaybackLifetime native = new();
	readonly MediaPlayer player = new();
	readonly WindowsPcmQueue chunks;
	/// <summary>
	/// Entries are queued with the acceptedFrames value current at that moment, which never
	/// decreases, so the queue stays ordered by frame and ConsumeThrough can stop at the first
	/// entry that is still ahead.
	/// </summary>
	readonly Queue<(long Frame, Action Action)> boundaries = new();
	/// <summary>
	/// Limits sample handling to one request at a time, so chunks are dequeued and timestamped in
	/// order.
	/// </summary>
	readonly SemaphoreSlim sampleRequests = new(1, 1);
	/// <summary>
	/// Replaced on every signal, so a waiter awaits the task it read under the lock and is woken by
	/// the next SignalAvailable.
	/// </summary>
	TaskCompletionSource available = NewSignal();

	readonly int sampleRate;
	readonly int startFrames;
	readonly int maximumFrames;
	readonly Action started;
	readonly Action drained;
	long acceptedFrames;
	long playedFrames;
	float requestedRate;
	bool playRequested;
	bool startedReported;
	bool paused;
	bool stopped;
	bool ended;
	bool drainedReported;
	bool failureReported;
	bool disposed;
	/// <summary>
	/// Set to 1 while a posted position handler is outstanding, so a burst of PositionChanged
	/// events posts only one handler.
	/// </summary>
	int positionPending;
	readonly bool direct;
	/// <summary>
	/// Direct mode holds at most one pending chunk here, and Append waits until a sample request
	/// takes it.
	/// </summary>
	WindowsPcmQueue.Chunk? directSample;
	long deliveredFrames;
	long sampleRequestCount;
	Timer? diagnosticTimer;
	readonly long diagnosticId = Stopwatch.GetTimestamp();

	public bool HasStarted
	{
		get
		{
			lock (gate) return startedReported;
		}
	}

	public bool IsPlaying
	{
		get
		{
			lock (gate) return startedReported && !paused && !stopped;
		}
	}

	public double BufferedPlaybackSeconds
	{
		get
		{
			// Backlog is accepted minus played frames, scaled by the clamped rate; for example
			// 24000 frames unplayed at 48000 Hz and rate 2 gives 0.25 seconds.
			lock (gate)
				return stopped ? 0d : (double)Math.Max(0L, acceptedFrames - playedFrames) / sampleRate / Math.Clamp(requestedRate, 0.5f, 2f);
		}
	}

	public float Rate
	{
		set
		{
			lock (gate)
			{
				if (stopped) return;
				requestedRate = Math.Clamp(value, 0.5f, 2f);
			}
			// The posted action rereads requestedRate under the lock, so when several sets are
			// queued the native player ends up with the latest value, and nothing is applied after
			// Stop.
			native.Post(
				"rate",
				() =>
				{
					float target;
					lock (gate)
					{
						if (stopped) return;
						target = requestedRate;
					}
					player.PlaybackSession.PlaybackRate = target;
				});
		}
	}

	public WindowsPcmPlayer(int sampleRate, float rate, Action started, Action drained, bool direct = false)
	{
		if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
		this.sampleRate = sampleRate;
		this.direct = direct;
		this.started = started;
		this.drained = drained;
		native.Failed += error =>
		{
			PlaybackLog.WriteException("windows.pcm.native.failed", error);
			ReportFailure(error.Message);
		};
		// At 48000 Hz buffered mode needs 5760 frames (0.12 s) before an unforced start and caps
		// the queue at 72000 frames (1.5 s); direct mode starts from 1 frame and caps the backlog
		// at 12000 frames.
		startFrames = direct ? 1 : Math.Max(1, (int)(sampleRate * 0.12));
		maximumFrames = direct ? Math.Max(1, sampleRate / 4) : Math.Max(startFrames, (int)(sampleRate * 1.5));
		chunks = new(gate, maximumFrames);
		// One channel of 32-bit float samples, which matches the raw float bytes that
		// OnSampleRequested copies into each sample.
		var properties = AudioEncodingProperties.CreatePcm((uint)sampleRate, 1, 32);
		properties.Subtype = MediaEncodingSubtypes.Float;
		var descriptor = new AudioStreamDescriptor(properties);
		stream = new(descriptor) { CanSeek = false, BufferTime = TimeSpan.FromMilliseconds(50) };
		stream.Starting += OnStarting;
		stream.SampleRequested += OnSampleRequested;
		stream.Closed += OnClosed;
		source = MediaSource.CreateFromMediaStreamSource(stream);
		WindowsPlaybackHost.Connect(player);
		player.MediaOpened += OnOpened;
		player.MediaEnded += OnEnded;
		player.MediaFailed += OnFailed;
		player.PlaybackSession.PlaybackStateChanged += OnPlaybackStateChanged;
		player.PlaybackSession.PositionChanged += OnPositionChanged;
		// Goes through the setter so the value is clamped and posted; this runs last because the
		// posted action touches the player and its session.
		Rate = rate;
	}

	/// <summary>
	/// A delivery timeout is turned into a failure report and then rethrown. An error raised while
	/// reporting is only logged, so it cannot replace the original TimeoutException.
	/// </summary>
	public bool Append(float[] samples)
	{
		try
		{
			return AppendCore(samples);
		}
		catch (TimeoutException error)
		{
			PlaybackLog.WriteException("windows.pcm.delivery.timeout", error);
			try
			{
				ReportFailure(error.Message);
			}
			catch (Exception failure)
			{
				PlaybackLog.WriteException("windows.pcm.failure-report", failure);
			}
			throw;
		}
	}

	bool AppendCore(float[] samples)
	{
		if (samples.Length == 0) return true;
		if (direct)
		{
			lock (gate)
			{
				while (!stopped && !ended && (directSample is not null || acceptedFrames - playedFrames >= maximumFrames))
				{
					// A timed-out wait only throws if the condition still holds after the timeout and
					// the player is not paused; Stop and Resume pulse the gate, so a stopped player
					// falls through and returns false instead of throwing.
					if (!Monitor.Wait(gate, TimeSpan.FromSeconds(15)) && !stopped && !paused && (directSample is not null || acceptedFrames - playedFrames >= maximumFrames))
						throw new TimeoutException(UiText.AudioFailed);
				}
				if (stopped || ended) return false;
				directSample = new(samples, acceptedFrames);
				acceptedFrames += samples.Length;
				SignalAvailable();
			}
			TryStart(force: true);
			return true;
		}
		var offset = 0;
		while (offset < samples.Length)
		{
			// Splits input into chunks of at most 2048 frames, or maximumFrames if that is
			// smaller; 5000 samples become 2048, 2048 and 904. The lock is released between chunks
			// so sample requests and TryStart can proceed.
			var count = Math.Min(Math.Min(2048, maximumFrames), samples.Length - offset);
			lock (gate)
			{
				if (stopped || ended) return false;
				if (!chunks.Enqueue(samples, offset, count, acceptedFrames)) return false;
				acceptedFrames += count;
				offset += count;
				SignalAvailable();
			}
			TryStart(force: false);
		}
		return true;
	}

	public bool AppendSilence(double seconds)
	{
		// Silence is appended in pieces of 80 ms in direct mode (3840 frames at 48000 Hz) or of
		// maximumFrames otherwise.
		return PcmSilence.Append(seconds, sampleRate, direct ? Math.Max(1, sampleRate * 80 / 1000) : maximumFrames, Append);
	}

	/// <summary>
	/// Playback is requested only once. An unforced call also waits for startFrames of buffered
	/// audio, while Finish and direct appends force the start so short input still plays.
	/// </summary>
	public bool TryStart(bool force)
	{
		lock (gate)
		{
			if (stopped || playRequested || acceptedFrames == 0 || !force && acceptedFrames < startFrames)
				return false;
			playRequested = true;
			diagnosticTimer = new(_ => native.Post("diagnostic", SnapshotNative), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
		}
		native.Post(
			"start",
			() =>
			{
				bool shouldPlay;
				lock (gate)
				{
					if (stopped) return;
					// A Pause arriving before this runs still leaves the source assigned but skips
					// Play, so Resume can start it later.
					shouldPlay = !paused;
				}
				player.Source = source;
				if (shouldPlay) player.Play();
			});
		return true;
	}

	/// <summary>
	/// Pause and Resume are refused until playback has been requested, so there is always a player
	/// state to toggle.
	/// </summary>
	public bool Pause()
	{
		lock (gate)
		{
			if (stopped || paused || !playRequested) return false;
			paused = true;
			chunks.SetPaused(true);
		}
		native.Post("pause", player.Pause);
		return true;
	}

	void IPortablePcmPlayer.Pause() => Pause();

	public bool Resume()
	{
		lock (gate)
		{
			if (stopped || !paused || !playRequested) return false;
			paused = false;
			chunks.SetPaused(false);
		}
		native.Post("resume", player.Play);
		return true;
	}

	/// <summary>
	/// If every accepted frame has already been played the callback runs at once, outside the lock;
	/// otherwise it waits until playback reaches the current end of input.
	/// </summary>
	public void MarkSegmentConsumed(Action callback)
	{
		bool now;
		lock (gate)
		{
			if (stopped) return;
			now = acceptedFrames <= playedFrames;
			if (!now) boundaries.Enqueue((acceptedFrames, callback));
		}
		if (now) callback();
	}

	public void MarkWordBoundary(Action callback)
	{
		lock (gate)
		{
			if (!stopped) boundaries.Enqueue((acceptedFrames, callback));
		}
	}

	public void Finish()
	{
		bool empty;
		lock (gate)
		{
			if (stopped || ended) return;
			// Closing the queue and signalling lets a waiting sample request see ended and return
			// the end of the stream.
			ended = true;
			chunks.Close(false);
			empty = acceptedFrames == 0;
			SignalAvailable();
		}
		// With no audio at all no media-ended event will come, so drained is reported directly.
		if (empty) ReportDrained();
		else TryStart(force: true);
	}

	public void Stop()
	{
		lock (gate)
		{
			if (stopped) return;
			stopped = true;
			diagnosticTimer?.Dispose();
			diagnosticTimer = null;
			Snapshot("stop");
			chunks.Close(true);
			directSample = null;
			boundaries.Clear();
			// Signals waiting sample requests so they observe stopped and return a null sample,
			// and pulses the gate to release appenders blocked in direct mode, which then return
			// false.
			SignalAvailable();
			Monitor.PulseAll(gate);
		}
		// The handlers are detached before the player and source are disposed, so late native
		// events no longer reach this instance.
		native.Retire(() =>
		{
			stream.Starting -= OnStarting;
			stream.SampleRequested -= OnSampleRequested;
			stream.Closed -= OnClosed;
			player.MediaOpened -= OnOpened;
			player.MediaEnded -= OnEnded;
			player.MediaFailed -= OnFailed;
			player.PlaybackSession.PlaybackStateChanged -= OnPlaybackStateChanged;
			player.PlaybackSession.PositionChanged -= OnPositionChanged;
			player.Pause();
			player.Source = null;
			player.Dispose();
			source.Dispose();
		});
	}

	public void Dispose()
	{
		lock (gate)
		{
			if (disposed) return;
			disposed = true;
		}
		Stop();
	}

	static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

	/// <summary>
	/// Swaps in the new signal before completing the old one, so anyone rereading available gets an
	/// incomplete task. Asynchronous continuations stop awaiters from running inline while the
	/// caller holds the gate.
	/// </summary>
	void SignalAvailable()
	{
		var previous = available;
		available = NewSignal();
		previous.TrySetResult();
	}

	void OnStarting(MediaStreamSource sender, MediaStreamSourceStartingEventArgs args)
	{
		using var lease = native.AcquireRequest();
		if (lease is null) return;
		try
		{
			long frame;
			lock (gate)
			{
				if (stopped) return;
				frame = playedFrames;
			}
			// The stream is reported as starting at the frame already played.
			args.Request.SetActualStartPosition(FrameTime(frame));
		}
		catch (Exception error)
		{
			PlaybackLog.WriteException("WindowsPcmPlayer.caught", error);
			QueueFailure(error);
		}
	}

	/// <summary>
	/// The deferral keeps the request open across the awaits. While no data is available the loop
	/// waits on the current signal and reports zero progress. Checks run in order: stopped or ended
	/// with nothing queued returns a null sample, which ends the stream; a direct sample is taken
	/// before queued chunks.
	/// </summary>
	async void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
	{
		var accounted = native.AcquireRequest();
		if (accounted is null) return;
		try
		{
			MediaStreamSourceSampleRequestDeferral? deferral = null;
			bool entered = false;
			try
			{
				deferral = args.Request.GetDeferral();
				Interlocked.Increment(ref sampleRequestCount);
				await WindowsSampleRequestProgress.AcquireAsync(
					sampleRequests,
					() => args.Request.ReportSampleProgress(0)).ConfigureAwait(false);
				entered = true;
				WindowsPcmQueue.Chunk? sample;
				while (true)
				{
					Task task;
					lock (gate)
					{
						if (stopped)
						{
							sample = null;
							break;
						}
						if (directSample is not null)
						{
							sample = directSample;
							directSample = null;
							// Wakes the direct-mode Append that is waiting for the slot to empty.
							Monitor.PulseAll(gate);
							break;
						}
						if (chunks.TryDequeue(out sample)) break;
						if (ended)
						{
							sample = null;
							break;
						}
						task = available.Task;
					}
					await WindowsSampleRequestProgress.WaitAsync(
						task,
						() => args.Request.ReportSampleProgress(0)).ConfigureAwait(false);
				}
				if (sample is null)
				{
					args.Request.Sample = null;
					return;
				}
				var bytes = new byte[sample.Samples.Length * sizeof(float)];
				Buffer.BlockCopy(sample.Samples, 0, bytes, 0, bytes.Length);
				using var writer = new DataWriter();
				writer.WriteBytes(bytes);
				var media = MediaStreamSample.CreateFromBuffer(writer.DetachBuffer(), FrameTime(sample.FirstFrame));
				// Duration is the difference of two rounded timestamps, so consecutive samples
				// abut exactly; 2048 frames from frame 0 at 48000 Hz last 426666 ticks.
				media.Duration = FrameTime(sample.FirstFrame + sample.Samples.Length) - FrameTime(sample.FirstFrame);
				bool itemStopped;
				// Stop may have run while the buffer was built, so stopped is checked again before
				// the sample is handed over or counted.
				lock (gate) itemStopped = stopped;
				args.Request.Sample = itemStopped ? null : media;
				if (!itemStopped) lock (gate) deliveredFrames += sample.Samples.Length;
			}
			catch (Exception error)
			{
				PlaybackLog.WriteException("WindowsPcmPlayer.caught", error);
				QueueFailure(error);
			}
			finally
			{
				if (entered) sampleRequests.Release();
				try { deferral?.Complete(); }
				catch (Exception error)
				{
					PlaybackLog.WriteException("WindowsPcmPlayer.caught", error);
					QueueFailure(error);
				}
			}
		}
		finally
		{
			accounted.Dispose();
		}
	}

	void QueueFailure(Exception error)
	{
		native.Post(
			"callback-failure",
			() => ReportFailure(error.Message));
	}

	TimeSpan FrameTime(long frame)
	{
		// Converts frames to whole ticks with integer division, so 24000 frames at 48000 Hz give
		// 5,000,000 ticks, or 0.5 s.
		return TimeSpan.FromTicks(frame * TimeSpan.TicksPerSecond / sampleRate);
	}

	/// <summary>
	/// Once media opens, applies the current rate and honours a pause requested before the open
	/// completed.
	/// </summary>
	void OnOpened(MediaPlayer sender, object args)
	{
		native.Post(
			"opened",
			() =>
			{
				bool shouldPause;
				float target;
				lock (gate)
				{
					if (stopped) return;
					shouldPause = paused;
					target = requestedRate;
				}
				player.PlaybackSession.PlaybackRate = target;
				Snapshot("opened");
				if (shouldPause) player.Pause();
			});
	}

	void OnPlaybackStateChanged(MediaPlaybackSession session, object args)
	{
		native.Post(
			"state",
			() =>
			{
				Snapshot("state", session.PlaybackState.ToString());
				var playing = session.PlaybackState == MediaPlaybackState.Playing;
				bool report;
				lock (gate)
				{
					// Started is reported at most once: on the first Playing state after playback
					// was requested, while not paused or stopped.
					report = !stopped && !paused && playRequested && !startedReported && playing;
					if (report) startedReported = true;
				}
				if (report) started();
			});
	}

	void SnapshotNative()
	{
		lock (gate) if (stopped || drainedReported) return;
		try
		{
			Snapshot("snapshot", player.PlaybackSession.PlaybackState.ToString(), player.PlaybackSession.Position.TotalMilliseconds);
		}
		catch (Exception error)
		{
			PlaybackLog.WriteException("windows.pcm.diagnostic.failed", error, info: $"player={diagnosticId}");
		}
	}

	void Snapshot(string phase, string state = "", double positionMs = -1)
	{
		string values;
		lock (gate)
			values = FormattableString.Invariant(
				$"player={diagnosticId};state={state};positionMs={positionMs:F1};sampleRate={sampleRate};format=float32-mono;rate={requestedRate:F3};accepted={acceptedFrames};delivered={deliveredFrames};played={playedFrames};chunks={chunks.Count};queuedFrames={chunks.Frames};requests={Interlocked.Read(ref sampleRequestCount)};paused={paused};ended={ended};stopped={stopped};direct={direct}");
		PlaybackLog.Write("windows.pcm." + phase, info: values);
	}

	void OnPositionChanged(MediaPlaybackSession session, object args)
	{
		if (Interlocked.Exchange(ref positionPending, 1) != 0) return;
		native.Post("position", () =>
		{
			try
			{
				lock (gate) if (stopped || paused || !startedReported) return;
				// Maps the session position to a frame; 1.5 s at 48000 Hz gives frame 72000.
				ConsumeThrough((long)Math.Floor(session.Position.TotalSeconds * sampleRate));
			}
			finally { Volatile.Write(ref positionPending, 0); }
		});
	}

	void ConsumeThrough(long frame)
	{
		var actions = new List<Action>();
		lock (gate)
		{
			if (stopped) return;
			// playedFrames only moves forward and never passes acceptedFrames. The pulse lets
			// direct-mode appenders recheck the backlog, and callbacks run after the lock is
			// released.
			playedFrames = Math.Max(playedFrames, Math.Min(frame, acceptedFrames));
			while (boundaries.TryPeek(out var boundary) && boundary.Frame <= playedFrames)
				actions.Add(boundaries.Dequeue().Action);
			Monitor.PulseAll(gate);
		}
		foreach (var action in actions) action();
	}

	void OnEnded(MediaPlayer sender, object args)
	{
		native.Post(
			"ended",
			() =>
			{
				long target;
				lock (gate)
				{
					if (stopped) return;
					// Media ending before Finish means the stream ran dry early, which is treated
					// as a failure.
					if (!ended) target = -1;
					else
						target = acceptedFrames;
				}
				if (target < 0)
				{
					ReportFailure("La riproduzione PCM Windows si e' interrotta prima della fine.");
					return;
				}
				// Marks every accepted frame as played so that any remaining boundary callbacks
				// fire before drained.
				ConsumeThrough(target);
				ReportDrained();
			});
	}

	void OnClosed(MediaStreamSource sender, MediaStreamSourceClosedEventArgs args)
	{
		using var lease = native.AcquireRequest();
		if (lease is null) return;
		try
		{
			var reason = args.Request.Reason;
			// Only a close with reason Done is treated as normal; any other reason is posted as a
			// failure.
			if (reason != MediaStreamSourceClosedReason.Done)
				native.Post("closed", () => ReportFailure($"Sorgente audio Windows non disponibile: {reason}."));
		}
		catch (Exception error)
		{
			PlaybackLog.WriteException("WindowsPcmPlayer.caught", error);
			QueueFailure(error);
		}
	}

	void OnFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
	{
		using var lease = native.AcquireRequest();
		if (lease is null) return;
		try
		{
			PlaybackLog.Write("windows.pcm.media.failed", info: $"message={args.ErrorMessage};extended={args.ExtendedErrorCode}", exception: args.Error.ToString());
			var message = args.ErrorMessage;
			native.Post("failed", () => ReportFailure(message));
		}
		catch (Exception error)
		{
			PlaybackLog.WriteException("WindowsPcmPlayer.caught", error);
			QueueFailure(error);
		}
	}

	/// <summary>
	/// The failure is reported once. Failed is raised in a finally block, so subscribers hear about
	/// it even if Stop throws.
	/// </summary>
	void ReportFailure(string message)
	{
		PlaybackLog.Write("pcm.windows.failed", exception: "NativePlaybackFailure", info: message);
		lock (gate)
		{
			if (stopped || failureReported) return;
			failureReported = true;
		}
		try { Stop(); }
		finally { Failed?.Invoke(message); }
	}

	/// <summary>
	/// Drained fires at most once and never after Stop, and the diagnostic timer is disposed with
	/// it.
	/// </summary>
	void ReportDrained()
	{
		lock (gate)
		{
			if (stopped || drainedReported) return;
			drainedReported = true;
			diagnosticTimer?.Dispose();
			diagnosticTimer = null;
		}
		drained();
	}

	public event Action<string>? Failed;
}
