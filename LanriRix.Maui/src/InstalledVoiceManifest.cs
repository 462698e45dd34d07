/*
 * Pairs a voice with an optional channel version and a legacy flag.
 */
using System.Text.Json;
using Microsoft.Maui.Controls;

namespace LanriRix.Maui;

internal sealed record InstalledVoiceManifest(
    DownloadVoice Voice,
    int? DownloadChannelVersion,
    bool Legacy = false);
