using System;
using System.Collections.Generic;

namespace LanriRix.Maui
{
    /// <summary>
    /// Record equality compares Voices by list reference, so matching contents alone don't make
    /// indexes equal.
    /// </summary>
    public sealed record VoiceIndex(string Platform, List<DownloadVoice> Voices);

    /// <summary>
    /// Which TTS backend and which language/voice to feed it. ModelId defaults empty.
    /// </summary>
    public sealed record VoiceRuntime(string Engine, string Language, int SpeakerId,
                                      string ModelId = "");
}
