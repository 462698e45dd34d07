/*
 * Records playback events as single text lines and sends each line to both the console and a
 * size-capped file in the app data directory. Each line carries the wall-clock time and the
 * milliseconds since the class was first used. Write formats and writes on the caller's thread.
 * WriteDeferred queues the line for one thread-pool worker, so deferred lines can land after later
 * direct ones. Support snapshots are captured from and acknowledged against the same lazily
 * created file.
 */
using Microsoft.Maui.Storage;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace LanriRix.Maui;

public static class PlaybackLog
{
	/// <summary>
	/// 4 × 1024 × 1024 = 4,194,304 bytes, handed to SupportLogFile as its size cap.
	/// </summary>
	const long MaximumFileBytes = 4L * 1024 * 1024;
	static readonly Stopwatch clock = Stopwatch.StartNew();
	static readonly Lazy<SupportLogFile> file = new(() => new(Path.Combine(FileSystem.AppDataDirectory, "playback.log"),
		SupportDiagnostics.Header, MaximumFileBytes));
	static readonly ConcurrentQueue<string> pending = new();
	/// <summary>
	/// 1 while a drain worker is running, 0 otherwise; changed only through Interlocked or
	/// Volatile.
	/// </summary>
	static int draining;

	public static SupportSnapshot CaptureSupport(long limit) => new(file.Value.Capture(limit));

	public static void AcknowledgeSupport(SupportSnapshot snapshot) => file.Value.Acknowledge(snapshot.File);

	public static void WriteException(string eventName, Exception error, long generation = 0,
		int paragraph = -1, string? context = null, [System.Runtime.CompilerServices.CallerMemberName] string operation = "",
		string? detail = null, string? info = null, string? reason = null, string? extra = null, string? message = null)
	{
		// Callers name the context as detail, info, reason, extra or message.
		context ??= detail ?? info ?? reason ?? extra ?? message;
		// Failures while describing the exception are swallowed so logging never throws into the
		// failing caller.
		try
		{
			Write(eventName, generation, paragraph, error.GetType().FullName,
				$"operation={operation};context={context ?? "none"};request={ErrorContext.Describe(error)};{ExceptionDiagnostic.Describe(error)}");
		}
		catch (Exception) { }
	}

	public static void Write(string eventName, long generation = 0, int paragraph = -1, string? errorType = null,
		string? detail = null, string? error = null, string? errorCategory = null, string? exception = null,
		string? state = null, string? message = null, string? info = null, string? reason = null)
	{
		// Callers name the error type as error, errorCategory or exception, and the detail as
		// state, message, info or reason.
		errorType ??= error ?? errorCategory ?? exception;
		detail ??= state ?? message ?? info ?? reason;
		if (!PlaybackLogSwitches.ShouldWrite(eventName, errorType))
			return;
		WriteLine(Format(eventName, generation, paragraph, errorType, detail));
	}

	public static void WriteDeferred(string eventName, long generation = 0, int paragraph = -1, string? errorType = null,
		string? detail = null, string? error = null, string? state = null)
	{
		errorType ??= error;
		detail ??= state;
		if (!PlaybackLogSwitches.ShouldWrite(eventName, errorType))
			return;
		pending.Enqueue(Format(eventName, generation, paragraph, errorType, detail));
		StartDrain();
	}

	static string Format(string eventName, long generation, int paragraph, string? errorType, string? detail) =>
		$"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} elapsedMs={clock.ElapsedMilliseconds} event={eventName} generation={generation} paragraph={paragraph} errorType={errorType ?? "none"} detail={Escape(detail)}";

	/// <summary>
	/// Keeps every event on one line: a detail of "a\nb" is written as a\\nb.
	/// </summary>
	static string Escape(string? value) => (value ?? "none").Replace("\r", "\\r").Replace("\n", "\\n");

	static void StartDrain()
	{
		// Only the caller that flips 0 to 1 starts a worker; the others rely on it to pick up
		// their queued line.
		if (Interlocked.CompareExchange(ref draining, 1, 0) != 0)
			return;
		ThreadPool.QueueUserWorkItem(_ =>
		{
			try
			{
				while (pending.TryDequeue(out var line))
				{
					try { WriteLine(line); }
					catch (Exception) { }
				}
			}
			finally
			{
				// The flag is cleared before the queue is rechecked, which catches lines enqueued
				// after the last TryDequeue while the flag still read 1.
				Volatile.Write(ref draining, 0);
				if (!pending.IsEmpty)
					StartDrain();
			}
		});
	}

	static void WriteLine(string line)
	{
		try { Console.WriteLine(line); }
		catch (Exception) { }
		// The file append is still tried if the console write failed.
		try { file.Value.Append(line); }
		catch (Exception) { }
	}

	public sealed record SupportSnapshot(SupportLogFile.Snapshot File);
}
