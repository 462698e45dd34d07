/*
 * Exposes one process-wide semaphore that admits a single holder at a time.
 */
using System.Text.Json;

namespace LanriRix.Maui;

internal static class VoiceMeasurementGate
{
    internal static readonly SemaphoreSlim Instance = new(1);
}
