using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace LanriRix.Maui;

/// <summary>
/// Carries operation identity across asynchronous native/provider calls and attaches it to exceptions.
/// </summary>
public static class ErrorContext
{
  /// <summary>
  /// Fields is never defensively copied here; callers building a Snapshot directly share their
  /// dictionary. ErrorId is set only on snapshots returned by Capture.
  /// </summary>
  public sealed record Snapshot(string OperationId,
    IReadOnlyDictionary<string, string> Fields,
    string? ErrorId = null); // Immutable diagnostic identity.

  /// <summary>
  /// AsyncLocal flows to awaited continuations and child tasks, but writes inside a child do not
  /// propagate back to the caller.
  /// </summary>
  private static readonly AsyncLocal<Snapshot?> ambient = new();
  /// <summary>
  /// Weak keys let the failure record die with the exception, so no cleanup is needed and
  /// exceptions are never kept alive.
  /// </summary>
  private static readonly ConditionalWeakTable<Exception, Failure> failures = new();

  /// <summary>Returns the correlation data bound to the current async execution flow.</summary>
  public static Snapshot? Current => ambient.Value; // Snapshot follows await/ambient execution.

  /// <summary>Creates a new operation with normalized string diagnostics.</summary>
  public static Snapshot Create(params (string Key, string Value)[] fields) =>
    new(Guid.NewGuid().ToString("N"), fields.ToDictionary(p => p.Key, p => p.Value));

  /// <summary>Adds diagnostics while preserving an existing operation identifier.</summary>
  public static Snapshot Add(Snapshot? source, params (string Key, string Value)[] fields)
  {
    // Later fields overwrite earlier keys, including ones inherited from source; duplicate keys
    // passed to Create would throw instead.
    var values = source is null ? new() : new Dictionary<string, string>(source.Fields);
    foreach (var (key, value) in fields)
      values[key] = value;
    return new(source?.OperationId ?? Guid.NewGuid().ToString("N"), values, source?.ErrorId);
  }

  /// <summary>Enters an operation scope and restores the previous scope when disposed.</summary>
  public static IDisposable Enter(Snapshot snapshot)
  {
    // Restoring the captured previous value, not popping, means scopes disposed out of order
    // restore whatever was current at their entry.
    var previous = ambient.Value;
    ambient.Value = snapshot;
    return new Scope(() => ambient.Value = previous);
  }

  /// <summary>Attaches the current operation id to an exception once.</summary>
  public static Snapshot Capture(Exception error)
  {
    // GetValue runs the factory once per exception, so a rethrown or recaptured exception keeps
    // its first id and context.
    var failure = failures.GetValue(error, _ =>
    {
      // Wrapped work may cross an asynchronous boundary without flowing ambient state.
      return error.InnerException is not null && failures.TryGetValue(error.InnerException, out var inner)
        ? inner
        : new(Guid.NewGuid().ToString("N"), Current ?? Create());
    });
    // The same ErrorId is reused for an outer exception that inherits its inner exception's
    // record.
    return failure.Context with { ErrorId = failure.Id };
  }

  /// <summary>Returns one exception's JSON-serializable operation context for diagnostics.</summary>
  public static string Describe(Exception error) => JsonSerializer.Serialize(Capture(error));

  /// <summary>Serializes the current operation's immutable JSON-compatible debug context.</summary>
  public static string DescribeCurrent() => JsonSerializer.Serialize(Current);

  /// <summary>Runs work inside a child operation scope and captures any escaping failure.</summary>
  public static T Run<T>(string phase, Func<T> action, params (string Key, string Value)[] fields)
  {
    // Phase is added before caller fields, so a caller field named "phase" replaces it.
    using var _ = Enter(Add(Add(Current, ("phase", phase)), fields));
    try { return action(); }
    catch (Exception error) { Capture(error); throw; }
  }

  private sealed record Failure(string Id, Snapshot Context);

  private sealed class Scope(Action exit) : IDisposable
  {
    private Action? restore = exit;
    /// <summary>
    /// Interlocked.Exchange makes a double or concurrent Dispose run the restore only once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref restore, null)?.Invoke(); // Restore at most once.
  }
}
