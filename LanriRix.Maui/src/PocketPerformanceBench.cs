/*
 * Times the pocket speech engine. For each entry in ThreadCounts, Run creates and loads one
 * runtime, then measures a cold pass on the voice sample text and a warm pass on the benchmark
 * passage, reporting progress and results through callbacks. Measure feeds the runtime one request
 * at a time, totalling generated audio seconds and the time to the first chunk, under a per-sample
 * timeout nested inside a run-wide one.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace LanriRix.Maui;

internal sealed record PocketBenchSample(
	int Threads, int Repetition, double AudioSeconds, double GenerationSeconds, double FirstAudioSeconds,
	double? CpuSeconds, double MeasurementSeconds = 0) {
	/// <summary>
	/// Gives audio seconds produced per wall-clock second, so 12 s of audio in 4 s gives 3.0.
	/// Measure never returns a sample with zero generation time.
	/// </summary>
	internal double Throughput => AudioSeconds / GenerationSeconds;
	/// <summary>
	/// This is null when CPU time was unavailable. For example, 6 CPU seconds for 12 audio seconds
	/// gives 0.5.
	/// </summary>
	internal double? CpuPerAudioSecond => CpuSeconds is { } cpu ? cpu / AudioSeconds : null;
}

internal static class PocketPerformanceBench {
	internal static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(8);
	internal static readonly TimeSpan SampleTimeout = TimeSpan.FromMinutes(1);
	internal static readonly int[] ThreadCounts = [2];
	internal const int WarmRepetitions = 1;

	internal static double? ReadCpuSeconds() {
		try {
			using var process = Process.GetCurrentProcess();
			return process.TotalProcessorTime.TotalSeconds;
		} catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or Win32Exception) {
			PlaybackLog.WriteException("PocketPerformanceBench.caught", ex, detail: "ReadCpuSeconds");
			return null;
		}
	}

	internal static void Run(
		VoiceAssets assets,
		Func<int, IPortableTtsRuntime> create,
		Action<int, int> starting,
		Action<PocketBenchSample> completed,
		CancellationToken cancellation,
		Func<double?>? cpuClock = null) {
		if (assets.Engine != "pocket")
			throw new ArgumentException("Pocket assets required.", nameof(assets));
		using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		overall.CancelAfter(RunTimeout);
		foreach (var threads in ThreadCounts) {
			overall.Token.ThrowIfCancellationRequested();
			using var runtime = create(threads);
			// Repetition -1 marks the model load and is reported before Load, so callers can show
			// progress during it.
			starting(threads, -1);
			runtime.Load(assets);
			overall.Token.ThrowIfCancellationRequested();
			// The bound is inclusive, so with WarmRepetitions at 1 this runs repetitions 0 and 1.
			for (var repetition = 0; repetition <= WarmRepetitions; repetition++) {
				starting(threads, repetition);
				// Sample timeout stays inside the run timeout; external callers cancel either source.
				using var sample = CancellationTokenSource.CreateLinkedTokenSource(overall.Token);
				sample.CancelAfter(SampleTimeout);
				var text = repetition == 0
					? VoiceSample.Text(assets.Language)
					: PocketBenchText.Text(assets.Language);
				var prepared = SpeechText.Prepare(text, assets.Language, assets.Engine).Spoken;
				completed(Measure(runtime, assets, prepared, threads, repetition, sample.Token, cpuClock));
			}
		}
	}

	internal static PocketBenchSample Measure(
		IPortableTtsRuntime runtime, VoiceAssets assets, string text, int threads,
		int repetition, CancellationToken cancellation, Func<double?>? cpuClock) {
		cancellation.ThrowIfCancellationRequested();
		// CPU time is measured only when the caller passes a clock such as ReadCpuSeconds.
		double? before = cpuClock?.Invoke();
		var timer = Stopwatch.StartNew();
		double audio = 0;
		double first = double.NaN;
		var synthesisText = LocalSpeechAudio.SynthesisText(text);
		var requests = LocalSpeechRequests.Create(text, true);
		foreach (var request in requests) {
			cancellation.ThrowIfCancellationRequested();
			var completed = runtime.Generate(
				synthesisText[request.Start..(request.Start + request.Length)], assets.SpeakerId,
				(samples, rate) => {
					// Once cancelled, the callback returns 0 instead of 1 and counts no audio. The
					// check after Generate then throws.
					if (cancellation.IsCancellationRequested)
						return 0;
					// Empty chunks, non-positive rates or non-finite samples abort the sample
					// rather than skew the audio total.
					if (rate <= 0 || samples.Length == 0 || samples.Any(s => !float.IsFinite(s)))
						throw new InvalidDataException("Invalid benchmark audio.");
					if (double.IsNaN(first))
						first = timer.Elapsed.TotalSeconds;
					// Adds the chunk's duration in seconds, so 24000 samples at 24000 Hz adds 1.0.
					audio += samples.Length / (double)rate;
					return 1;
				});
			cancellation.ThrowIfCancellationRequested();
			if (!completed)
				throw new InvalidDataException("Incomplete benchmark audio.");
		}
		var duration = timer.Elapsed.TotalSeconds;
		var after = cpuClock?.Invoke();
		if (audio <= 0 || duration <= 0 || !double.IsFinite(first))
			throw new InvalidDataException("Incomplete benchmark audio.");
		// The CPU figure becomes null if either reading is missing, or if the difference is
		// negative or not finite.
		double? cpu = before is null || after is null ? null : after.Value - before.Value;
		return new PocketBenchSample(threads, repetition, audio, duration, first,
			cpu is < 0 || cpu is { } value && !double.IsFinite(value) ? null : cpu, duration);
	}
}
