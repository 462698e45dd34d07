// Stand-in for the Windows platform API (Windows.Media.Playback), which does not exist off Windows.
using System.Diagnostics;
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

    /// <summary>The playing state of a player; its clock is the player's.</summary>
    public sealed class MediaPlaybackSession
    {
        internal MediaPlaybackSession(MediaPlayer player) => MediaPlayer = player;

        public MediaPlayer MediaPlayer { get; }

        public double PlaybackRate
        {
            get => MediaPlayer.Rate;
            set => MediaPlayer.Rate = value;
        }

        public MediaPlaybackState PlaybackState => MediaPlayer.State;

        /// <summary>The media position; setting it seeks.</summary>
        public TimeSpan Position
        {
            get => MediaPlayer.CurrentPosition;
            set => MediaPlayer.Seek(value);
        }

        /// <summary>The length of the opened media (zero for a MediaStreamSource, whose end is not known).</summary>
        public TimeSpan NaturalDuration => MediaPlayer.Duration;

        public event TypedEventHandler<MediaPlaybackSession, object>? PlaybackStateChanged;
        public event TypedEventHandler<MediaPlaybackSession, object>? PositionChanged;

        internal void RaisePlaybackStateChanged() => PlaybackStateChanged?.Invoke(this, null!);
        internal void RaisePositionChanged() => PositionChanged?.Invoke(this, null!);
    }

    /// <summary>
    /// A player without sound that plays by the clock. Setting Source opens it (state Opening,
    /// MediaOpened, then Playing or Paused); while Playing the position advances with real time
    /// x PlaybackRate x TimeScale, cues of the item's presented tracks fire CueEntered as their
    /// start time comes, and MediaEnded fires at the end. A WAV stream's length is read from its
    /// header; a MediaStreamSource is started and pulled one sample at a time, each sample
    /// adding its length to what can be played, and a null sample ends it. Every event is
    /// raised, in order, from the player's own background thread.
    /// </summary>
    public sealed class MediaPlayer : IDisposable
    {
        static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(20);
        /// <summary>
        /// Samples are requested only while less than this much is buffered ahead of the position.
        /// The source's BufferTime is not used for this, unlike on Windows.
        /// </summary>
        static readonly TimeSpan Lookahead = TimeSpan.FromMilliseconds(100);

        readonly object gate = new();
        readonly Queue<Action> events = new();
        readonly HashSet<IMediaCue> fired = [];
        Thread? clock;
        IMediaPlaybackSource? source;
        MediaSource? media;
        MediaPlaybackItem? item;
        MediaPlaybackState state;
        bool opening, opened, playWanted, ended, started, endOfStream;
        double rate = 1.0;
        TimeSpan position, raisedPosition, duration, buffered, cueFloor;
        long lastTick;
        Task<MediaStreamSample?>? pending;

        public MediaPlayer() => PlaybackSession = new MediaPlaybackSession(this);

        /// <summary>
        /// Stand-in only: media time per real time at rate 1, for every player (default 1). A host
        /// or test may raise it to play faster than real time.
        /// </summary>
        public static double TimeScale { get; set; } = 1.0;

        public MediaPlaybackSession PlaybackSession { get; }
        public MediaPlaybackCommandManager CommandManager { get; } = new();
        public SystemMediaTransportControls SystemMediaTransportControls { get; } = new(enabled: true);

        /// <summary>Stand-in only: whether Dispose was called.</summary>
        public bool IsDisposed { get; private set; }

        public IMediaPlaybackSource? Source
        {
            get { lock (gate) return source; }
            set
            {
                lock (gate)
                {
                    if (IsDisposed) return;
                    CloseSource();
                    source = value;
                    item = value as MediaPlaybackItem;
                    media = item?.Source ?? value as MediaSource;
                    opening = media is not null;
                    position = raisedPosition = cueFloor = TimeSpan.Zero;
                    SetState(MediaPlaybackState.None);
                    if (opening && clock is null)
                    {
                        clock = new Thread(Run) { IsBackground = true, Name = "MediaPlayer clock" };
                        clock.Start();
                    }
                    Monitor.PulseAll(gate);
                }
            }
        }

        public event TypedEventHandler<MediaPlayer, object>? MediaOpened;
        public event TypedEventHandler<MediaPlayer, object>? MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs>? MediaFailed;

        internal MediaPlaybackState State
        {
            get { lock (gate) return state; }
        }

        internal double Rate
        {
            get { lock (gate) return rate; }
            set
            {
                lock (gate)
                {
                    Advance();
                    rate = Math.Max(0, value);
                }
            }
        }

        internal TimeSpan CurrentPosition
        {
            get
            {
                lock (gate)
                {
                    Advance();
                    return position;
                }
            }
        }

        internal TimeSpan Duration
        {
            get { lock (gate) return media?.StreamSource is null ? duration : TimeSpan.Zero; }
        }

        public void Play()
        {
            lock (gate)
            {
                if (IsDisposed || media is null) return;
                playWanted = true;
                if (!opened) return;
                if (ended)
                {
                    // Playing again after the end starts over, as Windows does.
                    ended = started = endOfStream = false;
                    pending = null;
                    position = buffered = cueFloor = TimeSpan.Zero;
                    fired.Clear();
                }
                SetState(MediaPlaybackState.Playing);
                Monitor.PulseAll(gate);
            }
        }

        public void Pause()
        {
            lock (gate)
            {
                if (IsDisposed) return;
                playWanted = false;
                if (!opened) return;
                Advance();
                SetState(MediaPlaybackState.Paused);
                Monitor.PulseAll(gate);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (IsDisposed) return;
                // The clock stops; events already due (and the closing of a pulled source) are
                // still raised, then its thread ends.
                CloseSource();
                source = null;
                media = null;
                item = null;
                opening = false;
                state = MediaPlaybackState.None;
                IsDisposed = true;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Seeking a pulled source only moves the position: Starting is not raised again and
        /// samples already counted stay counted. Windows raises Starting again with the new
        /// position.
        /// </summary>
        internal void Seek(TimeSpan value)
        {
            lock (gate)
            {
                if (IsDisposed || !opened) return;
                Advance();
                position = value < TimeSpan.Zero ? TimeSpan.Zero : value;
                if (media?.StreamSource is null && position > duration) position = duration;
                cueFloor = position;
                fired.Clear();
                ended = false;
                Monitor.PulseAll(gate);
            }
        }

        // Everything below runs under the gate.

        void SetState(MediaPlaybackState value)
        {
            if (state == value) return;
            state = value;
            lastTick = Stopwatch.GetTimestamp();
            events.Enqueue(PlaybackSession.RaisePlaybackStateChanged);
        }

        void CloseSource()
        {
            if (opened && media?.StreamSource is { } pulled)
                events.Enqueue(() => pulled.RaiseClosed(MediaStreamSourceClosedReason.Done));
            opened = opening = ended = started = endOfStream = false;
            playWanted = false;
            pending = null;
            duration = buffered = TimeSpan.Zero;
            fired.Clear();
        }

        /// <summary>Moves the position on by the time passed since the last tick, up to what can be played.</summary>
        void Advance()
        {
            long now = Stopwatch.GetTimestamp();
            if (state == MediaPlaybackState.Playing && opened && !ended)
            {
                double seconds = (double)(now - lastTick) / Stopwatch.Frequency;
                var limit = media?.StreamSource is null ? duration : buffered;
                var next = position + TimeSpan.FromTicks((long)(seconds * rate * TimeScale * TimeSpan.TicksPerSecond));
                // Once the position reaches what can be played, it stops there with the state left
                // at Playing. Windows moves a player that runs out of data to Buffering.
                position = next < limit ? next : (position > limit ? position : limit);
            }
            lastTick = now;
        }

        void Run()
        {
            long nextStep = 0;
            while (true)
            {
                Action[] batch;
                lock (gate)
                {
                    long now = Stopwatch.GetTimestamp();
                    // A step is due each tick, at once when opening, and when a requested sample came.
                    bool sampleCame = pending is { IsCompleted: true } && opened && !ended && state == MediaPlaybackState.Playing;
                    if (events.Count == 0 && !IsDisposed && (opening || sampleCame || now >= nextStep))
                    {
                        Step();
                        nextStep = now + (long)(Tick.TotalSeconds * Stopwatch.Frequency);
                    }
                    if (events.Count == 0)
                    {
                        if (IsDisposed)
                        {
                            clock = null;
                            return;
                        }
                        bool ticking = opening || opened && state == MediaPlaybackState.Playing && !ended;
                        var wait = TimeSpan.FromSeconds((double)Math.Max(0, nextStep - now) / Stopwatch.Frequency);
                        Monitor.Wait(gate, ticking ? wait : Timeout.InfiniteTimeSpan);
                        continue;
                    }
                    batch = events.ToArray();
                    events.Clear();
                }
                foreach (var raise in batch)
                {
                    try
                    {
                        raise();
                    }
                    catch (Exception error)
                    {
                        Console.Error.WriteLine($"MediaPlayer: an event handler failed: {error}");
                    }
                }
            }
        }

        /// <summary>One tick of the clock: queues the events that are due.</summary>
        void Step()
        {
            if (media is null) return;
            if (opening)
            {
                // Opening is announced before the media opens.
                if (state != MediaPlaybackState.Opening)
                {
                    SetState(MediaPlaybackState.Opening);
                    return;
                }
                opening = false;
                string? failure = null;
                if (media.StreamSource is null)
                {
                    duration = media.Stream is { } stream ? WavDuration(stream) ?? TimeSpan.Zero : TimeSpan.Zero;
                    // Only a RIFF/WAVE stream with a nonzero data length opens; any other stream
                    // fails with SourceNotSupported. Windows decodes many formats, such as MP3 and
                    // AAC.
                    if (duration <= TimeSpan.Zero) failure = "The media is not a WAV stream this player can read.";
                }
                if (failure is not null)
                {
                    var args = new MediaPlayerFailedEventArgs(MediaPlayerError.SourceNotSupported, failure, null);
                    events.Enqueue(() => MediaFailed?.Invoke(this, args));
                    return;
                }
                opened = true;
                events.Enqueue(() => MediaOpened?.Invoke(this, null!));
                SetState(playWanted ? MediaPlaybackState.Playing : MediaPlaybackState.Paused);
                return;
            }
            if (!opened || ended || state != MediaPlaybackState.Playing) return;

            Advance();
            if (media.StreamSource is { } pulled)
            {
                if (!started)
                {
                    started = true;
                    events.Enqueue(() => StartPulled(pulled, position));
                    return;
                }
                if (pending is { IsCompleted: true } done)
                {
                    pending = null;
                    if (done.Result is { } sample) buffered += SampleDuration(pulled, sample);
                    else endOfStream = true;
                }
                if (pending is null && !endOfStream && buffered - position < Lookahead)
                    events.Enqueue(() => RequestSample(pulled));
            }

            var due = new List<(TimedMetadataTrack Track, IMediaCue Cue)>();
            if (item is not null)
            {
                foreach (var track in item.TimedMetadataTracks.Presented())
                    foreach (var cue in track.CueSnapshot())
                        if (cue.StartTime >= cueFloor && cue.StartTime <= position && fired.Add(cue))
                            due.Add((track, cue));
            }
            foreach (var (track, cue) in due.OrderBy(entry => entry.Cue.StartTime))
                events.Enqueue(() => track.RaiseCueEntered(cue));

            if (position != raisedPosition)
            {
                raisedPosition = position;
                events.Enqueue(PlaybackSession.RaisePositionChanged);
            }

            bool atEnd = media.StreamSource is null
                ? position >= duration
                : endOfStream && pending is null && position >= buffered;
            if (atEnd)
            {
                ended = true;
                playWanted = false;
                events.Enqueue(() => MediaEnded?.Invoke(this, null!));
                SetState(MediaPlaybackState.Paused);
            }
        }

        void StartPulled(MediaStreamSource pulled, TimeSpan from)
        {
            var request = pulled.RaiseStarting(from);
            lock (gate)
            {
                if (ReferenceEquals(media?.StreamSource, pulled) && request.ActualStartPosition is { } actual)
                    position = raisedPosition = buffered = actual;
            }
        }

        void RequestSample(MediaStreamSource pulled)
        {
            var request = pulled.RequestSampleAsync();
            lock (gate)
            {
                if (!ReferenceEquals(media?.StreamSource, pulled) || !started) return;
                pending = request;
            }
            // A deferred request wakes the clock when it completes.
            request.ContinueWith(_ =>
            {
                lock (gate) Monitor.PulseAll(gate);
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>A sample lasts as long as its bytes play in the stream's encoding.</summary>
        static TimeSpan SampleDuration(MediaStreamSource pulled, MediaStreamSample sample)
        {
            // The sample's Timestamp is never read: playable time grows by each sample's length in
            // turn, so gaps or overlaps between timestamps are ignored. Windows places samples by
            // their timestamps.
            if (pulled.Descriptor is AudioStreamDescriptor { EncodingProperties: var format } &&
                format.SampleRate > 0 && format.ChannelCount > 0 && format.BitsPerSample >= 8)
            {
                double frames = (double)sample.Buffer.Length / (format.ChannelCount * (format.BitsPerSample / 8));
                return TimeSpan.FromTicks((long)(frames * TimeSpan.TicksPerSecond / format.SampleRate));
            }
            return sample.Duration;
        }

        /// <summary>The length of a RIFF/WAVE stream from its fmt and data chunks; null if it is not one.</summary>
        static TimeSpan? WavDuration(global::Windows.Storage.Streams.IRandomAccessStream stream)
        {
            try
            {
                var data = stream.AsStream();
                long start = data.CanSeek ? data.Position : 0;
                try
                {
                    if (data.CanSeek) data.Position = 0;
                    var reader = new BinaryReader(data);
                    if (!reader.ReadBytes(4).AsSpan().SequenceEqual("RIFF"u8)) return null;
                    reader.ReadUInt32();
                    if (!reader.ReadBytes(4).AsSpan().SequenceEqual("WAVE"u8)) return null;
                    uint byteRate = 0;
                    while (true)
                    {
                        var id = reader.ReadBytes(4);
                        if (id.Length < 4) return null;
                        uint size = reader.ReadUInt32();
                        if (id.AsSpan().SequenceEqual("fmt "u8))
                        {
                            var format = reader.ReadBytes((int)size);
                            byteRate = BitConverter.ToUInt32(format, 8);
                        }
                        else if (id.AsSpan().SequenceEqual("data"u8))
                        {
                            long length = data.CanSeek ? Math.Min(size, data.Length - data.Position) : size;
                            return byteRate == 0 ? null : TimeSpan.FromTicks(length * TimeSpan.TicksPerSecond / byteRate);
                        }
                        else reader.ReadBytes((int)(size + (size & 1)));
                    }
                }
                finally
                {
                    if (data.CanSeek) data.Position = start;
                }
            }
            catch (Exception error) when (error is IOException or ArgumentException or NotSupportedException or ObjectDisposedException)
            {
                return null;
            }
        }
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

        /// <summary>Stand-in: a track appears on the item.</summary>
        internal void AddTimedMetadataTrack(TimedMetadataTrack track)
        {
            uint index = TimedMetadataTracks.Add(track);
            TimedMetadataTracksChanged?.Invoke(this, new VectorChangedEventArgs(CollectionChange.ItemInserted, index));
        }
    }

    /// <summary>An item's metadata tracks, each with its presentation mode (Disabled until the app sets one).</summary>
    public sealed class MediaPlaybackTimedMetadataTrackList : IReadOnlyList<TimedMetadataTrack>
    {
        readonly List<(TimedMetadataTrack Track, TimedMetadataTrackPresentationMode Mode)> tracks;

        internal MediaPlaybackTimedMetadataTrackList(IEnumerable<TimedMetadataTrack> tracks) =>
            this.tracks = tracks.Select(track => (track, TimedMetadataTrackPresentationMode.Disabled)).ToList();

        public int Count
        {
            get { lock (tracks) return tracks.Count; }
        }

        public TimedMetadataTrack this[int index]
        {
            get { lock (tracks) return tracks[index].Track; }
        }

        public TimedMetadataTrackPresentationMode GetPresentationMode(uint index)
        {
            lock (tracks) return tracks[(int)index].Mode;
        }

        public void SetPresentationMode(uint index, TimedMetadataTrackPresentationMode value)
        {
            lock (tracks) tracks[(int)index] = (tracks[(int)index].Track, value);
        }

        internal uint Add(TimedMetadataTrack track)
        {
            lock (tracks)
            {
                tracks.Add((track, TimedMetadataTrackPresentationMode.Disabled));
                return (uint)(tracks.Count - 1);
            }
        }

        /// <summary>Stand-in: the tracks whose cues the player raises (any mode but Disabled).</summary>
        internal TimedMetadataTrack[] Presented()
        {
            lock (tracks)
                return tracks.Where(entry => entry.Mode != TimedMetadataTrackPresentationMode.Disabled)
                    .Select(entry => entry.Track).ToArray();
        }

        public IEnumerator<TimedMetadataTrack> GetEnumerator()
        {
            lock (tracks) return tracks.Select(entry => entry.Track).ToList().GetEnumerator();
        }

        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
