// Stand-in for the Windows platform API (Windows.Media.Playback), which does not exist off Windows.
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Media.Core;

namespace Windows.Media.Playback
{
    /// <summary>Something a MediaPlayer can play: a MediaSource or a MediaPlaybackItem.</summary>
    public interface IMediaPlaybackSource
    {
    }

    public enum MediaPlaybackState
    {
        None = 0,
        Opening = 1,
        Buffering = 2,
        Playing = 3,
        Paused = 4,
    }

    public enum MediaPlayerError
    {
        Unknown = 0,
        Aborted = 1,
        NetworkError = 2,
        DecodingError = 3,
        SourceNotSupported = 4,
    }

    public enum TimedMetadataTrackPresentationMode
    {
        Disabled = 0,
        Hidden = 1,
        ApplicationPresented = 2,
        PlatformPresented = 3,
    }

    public sealed class MediaPlayerFailedEventArgs
    {
        internal MediaPlayerFailedEventArgs(MediaPlayerError error, string errorMessage, Exception? extendedErrorCode)
        {
            Error = error;
            ErrorMessage = errorMessage;
            ExtendedErrorCode = extendedErrorCode;
        }

        public MediaPlayerError Error { get; }
        public string ErrorMessage { get; }
        public Exception? ExtendedErrorCode { get; }
    }

    public sealed class MediaPlaybackCommandManager
    {
        internal MediaPlaybackCommandManager() { }
        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>
    /// The playing state of a player. The player's clock (added by the host side) moves it with
    /// SetPlaybackState and Position, each raising its event on change.
    /// </summary>
    public sealed class MediaPlaybackSession
    {
        MediaPlaybackState state;
        TimeSpan position;

        internal MediaPlaybackSession(MediaPlayer player) => MediaPlayer = player;

        public MediaPlayer MediaPlayer { get; }
        public double PlaybackRate { get; set; } = 1.0;
        public MediaPlaybackState PlaybackState => state;

        public TimeSpan Position
        {
            get => position;
            set
            {
                if (position == value) return;
                position = value;
                PositionChanged?.Invoke(this, null!);
            }
        }

        public event TypedEventHandler<MediaPlaybackSession, object>? PlaybackStateChanged;
        public event TypedEventHandler<MediaPlaybackSession, object>? PositionChanged;

        /// <summary>Stand-in only: the player enters a state; PlaybackStateChanged is raised on change.</summary>
        public void SetPlaybackState(MediaPlaybackState value)
        {
            if (state == value) return;
            state = value;
            PlaybackStateChanged?.Invoke(this, null!);
        }
    }

    /// <summary>
    /// A player without sound. Play and Pause move the session's state; opening, the clock, sample
    /// pulling and cue firing are driven through the Raise methods and the session.
    /// </summary>
    public sealed class MediaPlayer : IDisposable
    {
        IMediaPlaybackSource? source;

        public MediaPlayer() => PlaybackSession = new MediaPlaybackSession(this);

        public MediaPlaybackSession PlaybackSession { get; }
        public MediaPlaybackCommandManager CommandManager { get; } = new();
        public SystemMediaTransportControls SystemMediaTransportControls { get; } = new(enabled: true);

        /// <summary>Stand-in only: whether Dispose was called.</summary>
        public bool IsDisposed { get; private set; }

        public IMediaPlaybackSource? Source
        {
            get => source;
            set
            {
                source = value;
                PlaybackSession.Position = TimeSpan.Zero;
                PlaybackSession.SetPlaybackState(MediaPlaybackState.None);
            }
        }

        public event TypedEventHandler<MediaPlayer, object>? MediaOpened;
        public event TypedEventHandler<MediaPlayer, object>? MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs>? MediaFailed;

        public void Play()
        {
            if (IsDisposed || source is null) return;
            PlaybackSession.SetPlaybackState(MediaPlaybackState.Playing);
        }

        public void Pause()
        {
            if (IsDisposed || PlaybackSession.PlaybackState == MediaPlaybackState.None) return;
            PlaybackSession.SetPlaybackState(MediaPlaybackState.Paused);
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            source = null;
            PlaybackSession.SetPlaybackState(MediaPlaybackState.None);
            IsDisposed = true;
        }

        /// <summary>Stand-in only: the source has been opened.</summary>
        public void RaiseMediaOpened() => MediaOpened?.Invoke(this, null!);

        /// <summary>Stand-in only: playback reached the end of the source.</summary>
        public void RaiseMediaEnded() => MediaEnded?.Invoke(this, null!);

        /// <summary>Stand-in only: the source failed.</summary>
        public void RaiseMediaFailed(MediaPlayerError error, string errorMessage, Exception? extendedErrorCode = null) =>
            MediaFailed?.Invoke(this, new MediaPlayerFailedEventArgs(error, errorMessage, extendedErrorCode));
    }

    public sealed class MediaPlaybackItem : IMediaPlaybackSource
    {
        public MediaPlaybackItem(MediaSource source)
        {
            Source = source;
            TimedMetadataTracks = new MediaPlaybackTimedMetadataTrackList(source.Tracks);
        }

        public MediaSource Source { get; }
        public MediaPlaybackTimedMetadataTrackList TimedMetadataTracks { get; }

        public event TypedEventHandler<MediaPlaybackItem, IVectorChangedEventArgs>? TimedMetadataTracksChanged;

        /// <summary>Stand-in only: a track appears on the item.</summary>
        public void AddTimedMetadataTrack(TimedMetadataTrack track)
        {
            uint index = TimedMetadataTracks.Add(track);
            TimedMetadataTracksChanged?.Invoke(this, new VectorChangedEventArgs(CollectionChange.ItemInserted, index));
        }
    }

    public sealed class MediaPlaybackTimedMetadataTrackList : IReadOnlyList<TimedMetadataTrack>
    {
        readonly List<(TimedMetadataTrack Track, TimedMetadataTrackPresentationMode Mode)> tracks;

        internal MediaPlaybackTimedMetadataTrackList(IEnumerable<TimedMetadataTrack> tracks) =>
            this.tracks = tracks.Select(track => (track, TimedMetadataTrackPresentationMode.Disabled)).ToList();

        public int Count => tracks.Count;
        public TimedMetadataTrack this[int index] => tracks[index].Track;

        public TimedMetadataTrackPresentationMode GetPresentationMode(uint index) => tracks[(int)index].Mode;

        public void SetPresentationMode(uint index, TimedMetadataTrackPresentationMode value) =>
            tracks[(int)index] = (tracks[(int)index].Track, value);

        internal uint Add(TimedMetadataTrack track)
        {
            tracks.Add((track, TimedMetadataTrackPresentationMode.Disabled));
            return (uint)(tracks.Count - 1);
        }

        public IEnumerator<TimedMetadataTrack> GetEnumerator() => tracks.Select(entry => entry.Track).GetEnumerator();
        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
