/*
 * Lists the Windows speech synthesizer's installed voices as records of id, display name and
 * language.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanriRix.Maui;

static class SystemVoiceCatalog
{
    /// <summary>
    /// The enumeration is synchronous, and Task.FromResult wraps the finished list to fit an async
    /// signature.
    /// </summary>
    internal static Task<IReadOnlyList<PortableSystemVoice>> GetVoicesAsync() =>
        Task.FromResult<IReadOnlyList<PortableSystemVoice>>(
            Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices
                .Select(v => new PortableSystemVoice(v.Id, v.DisplayName, v.Language))
                .ToList());
}

/// <summary>A voice of the system's speech synthesizer.</summary>
internal sealed record PortableSystemVoice(string Id, string Name, string Language);
