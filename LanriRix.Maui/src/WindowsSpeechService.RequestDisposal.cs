namespace LanriRix.Maui;

public sealed partial class WindowsSpeechService
{
    sealed partial class Request
    {
        /// <summary>
        /// Stops the player and releases the request's word tracks, item, source, stream and
        /// synthesizer once; each release is logged and passed over if it fails.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            Release(() => Player.Pause());
            foreach (var (track, handler) in WordTracks)
                Release(() => track.CueEntered -= handler);
            WordTracks.Clear();
            Release(() => Player.Source = null);
            Release(Player.Dispose);
            if (Source is { } source)
                Release(source.Dispose);
            if (Stream is { } stream)
                Release(stream.Dispose);
            Release(Synthesizer.Dispose);
        }
    }
}
