/*
 * Drains failures that a reader script exposes, passing each one to the persist callback as JSON
 * and then acknowledging the last id and document seen; a one-slot semaphore stops concurrent
 * drains from interleaving.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRix.Maui;

internal sealed class ReaderJavascriptErrors(Func<string, Task<string>> evaluate, Action<string> persist)
{
    private readonly SemaphoreSlim drain = new(1);

    internal async Task DrainAsync()
    {
        await drain.WaitAsync();
        try
        {
            var raw = await evaluate("readerWindow.readFailures?.() ?? '[]'");
            // A leading quote means the result came back as a JSON string literal wrapping the
            // array, so it is decoded once more.
            if (raw.StartsWith('"'))
                raw = JsonSerializer.Deserialize<string>(raw);
            using var failures = JsonDocument.Parse(raw!, new JsonDocumentOptions { MaxDepth = int.MaxValue });
            long identity = 0;
            string? document = null;
            foreach (var failure in failures.RootElement.EnumerateArray())
            {
                persist(JsonSerializer.Serialize(failure, new JsonSerializerOptions { MaxDepth = int.MaxValue }));
                identity = failure.GetProperty("id").GetInt64();
                document = failure.GetProperty("document").GetString();
            }
            // Zero means the array was empty, so nothing is acknowledged.
            if (identity != 0)
                await evaluate($"readerWindow.acknowledgeFailures({identity},{JsonSerializer.Serialize(document)});true");
        }
        finally { drain.Release(); }
    }
}
