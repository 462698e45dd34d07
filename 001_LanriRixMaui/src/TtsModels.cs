using System;
using System.Collections.Generic;

namespace LanriRix.Maui
{
    /// <summary>
    /// Record equality compares Voices by list reference, so matching contents alone don't make
    /// indexes equal.
    /// </summary>
    public sealed record VoiceIndex(String Platform, List<DownloadVoice> Voices);

    /// <summary>
    /// Which TTS backend and which language/voice to feed it. ModelId defaults empty.
    /// </summary>
    public sealed record VoiceRuntime(String Engine, String Language, Int32 SpeakerId,
                                      String ModelId = "");
}
