/*
 * Runs a pause callback and reports whether playback was continuing before it.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Leggio.Documents;

namespace LanriRix.Maui;

internal static class VoiceChangePlayback
{
	internal static async Task<bool> PauseAsync(Func<ReaderPlaybackState>? state, bool preview, Func<Task> pause)
	{
		// Evaluated before pausing; previews and a null state getter always yield false.
		bool resume = !preview && state is not null &&
			ReaderNavigationPolicy.ContinuesPlayback(state());
		await pause();
		return resume;
	}
}
