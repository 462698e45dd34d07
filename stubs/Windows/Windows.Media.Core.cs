// Stand-in for the Windows platform API (Windows.Media.Core), which does not exist off Windows.
using Windows.Foundation;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace Windows.Media.Core
{
    public sealed class MediaSource : IMediaPlaybackSource, IDisposable
    {
        MediaSource() { }

        /// <summary>Stand-in: the stream a source was made from, and its content type.</summary>
        internal IRandomAccessStream? Stream { get; private init; }
        internal string? ContentType { get; private init; }
        /// <summary>Stand-in: the pulled source a source was made from.</summary>
        internal MediaStreamSource? StreamSource { get; private init; }
        /// <summary>Stand-in: metadata tracks carried by the stream (speech word boundaries).</summary>
        internal IReadOnlyList<TimedMetadataTrack> Tracks { get; private init; } = [];
        internal bool IsDisposed { get; private set; }

        public static MediaSource CreateFromStream(IRandomAccessStream stream, string contentType) => new()
        {
            Stream = stream,
            ContentType = contentType,
            Tracks = stream is SpeechSynthesisStream speech ? speech.TimedMetadataTracks : [],
        };

        public static MediaSource CreateFromMediaStreamSource(MediaStreamSource mediaSource) => new()
        {
            StreamSource = mediaSource,
        };

        /// <summary>
        /// Only sets IsDisposed and leaves the stream or pulled source untouched. The platform
        /// class closes the source and releases the system resources it holds.
        /// </summary>
        public void Dispose() => IsDisposed = true;
    }

    public interface IMediaStreamDescriptor
    {
    }

    public sealed class AudioStreamDescriptor : IMediaStreamDescriptor
    {
        public AudioStreamDescriptor(AudioEncodingProperties encodingProperties) => EncodingProperties = encodingProperties;

        public AudioEncodingProperties EncodingProperties { get; }
    }

    public enum MediaStreamSourceClosedReason
    {
        Done = 0,
        UnknownError = 1,
        AppReportedError = 2,
        UnsupportedProtectionSystem = 3,
        ProtectionSystemFailure = 4,
        UnsupportedEncodingFormat = 5,
        MissingSampleRequestedEventHandler = 6,
    }

    /// <summary>
    /// A source whose samples the app hands over on request. A MediaPlayer playing it drives it
    /// through RaiseStarting, RequestSampleAsync and RaiseClosed.
    /// </summary>
    public sealed class MediaStreamSource
    {
        public MediaStreamSource(IMediaStreamDescriptor descriptor) => Descriptor = descriptor;

        /// <summary>Stand-in: the descriptor the source was built with.</summary>
        internal IMediaStreamDescriptor Descriptor { get; }

        /// <summary>
        /// CanSeek and BufferTime are only stored, and nothing in this stub reads them. On Windows
        /// they decide whether the player may seek the source and how much it buffers ahead.
        /// </summary>
        public bool CanSeek { get; set; }
        public TimeSpan BufferTime { get; set; }

        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceStartingEventArgs>? Starting;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs>? SampleRequested;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceClosedEventArgs>? Closed;

        /// <summary>Stand-in: playback starts; the returned request holds the start position the app set.</summary>
        internal MediaStreamSourceStartingRequest RaiseStarting(TimeSpan? startPosition = null)
        {
            var request = new MediaStreamSourceStartingRequest(startPosition);
            Starting?.Invoke(this, new MediaStreamSourceStartingEventArgs(request));
            return request;
        }

        /// <summary>
        /// Stand-in: the player asks for the next sample. Completes once the handler returns
        /// without a deferral, or when its deferral completes; null is the end of the stream.
        /// </summary>
        internal Task<MediaStreamSample?> RequestSampleAsync()
        {
            var request = new MediaStreamSourceSampleRequest();
            var handler = SampleRequested;
            // With no SampleRequested handler the stub just reports end of stream. On Windows the
            // source is closed with the reason MissingSampleRequestedEventHandler instead.
            if (handler is null) return Task.FromResult<MediaStreamSample?>(null);
            handler(this, new MediaStreamSourceSampleRequestedEventArgs(request));
            request.HandlerReturned();
            return request.Completion;
        }

        /// <summary>Stand-in: the player closes the source.</summary>
        internal void RaiseClosed(MediaStreamSourceClosedReason reason) =>
            Closed?.Invoke(this, new MediaStreamSourceClosedEventArgs(new MediaStreamSourceClosedRequest(reason)));
    }

    public sealed class MediaStreamSourceStartingEventArgs
    {
        internal MediaStreamSourceStartingEventArgs(MediaStreamSourceStartingRequest request) => Request = request;
        public MediaStreamSourceStartingRequest Request { get; }
    }

    public sealed class MediaStreamSourceStartingRequest
    {
        internal MediaStreamSourceStartingRequest(TimeSpan? startPosition) => StartPosition = startPosition;

        public TimeSpan? StartPosition { get; }

        /// <summary>Stand-in only: the position the app set with SetActualStartPosition.</summary>
        public TimeSpan? ActualStartPosition { get; private set; }

        public void SetActualStartPosition(TimeSpan position) => ActualStartPosition = position;
    }

    public sealed class MediaStreamSourceSampleRequestedEventArgs
    {
        internal MediaStreamSourceSampleRequestedEventArgs(MediaStreamSourceSampleRequest request) => Request = request;
        public MediaStreamSourceSampleRequest Request { get; }
    }

    public sealed class MediaStreamSourceSampleRequest
    {
        readonly TaskCompletionSource<MediaStreamSample?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        MediaStreamSourceSampleRequestDeferral? deferral;

        internal MediaStreamSourceSampleRequest() { }

        public MediaStreamSample? Sample { get; set; }

        internal Task<MediaStreamSample?> Completion => completion.Task;

        public MediaStreamSourceSampleRequestDeferral GetDeferral() => deferral ??= new MediaStreamSourceSampleRequestDeferral(this);

        /// <summary>
        /// Does nothing here. On Windows the value is passed on so the player can show buffering
        /// progress while a deferred sample is being prepared.
        /// </summary>
        public void ReportSampleProgress(uint progress) { }

        internal void HandlerReturned()
        {
            if (deferral is null) Complete();
        }

        internal void Complete() => completion.TrySetResult(Sample);
    }

    public sealed class MediaStreamSourceSampleRequestDeferral
    {
        readonly MediaStreamSourceSampleRequest request;

        internal MediaStreamSourceSampleRequestDeferral(MediaStreamSourceSampleRequest request) => this.request = request;

        public void Complete() => request.Complete();
    }

    public sealed class MediaStreamSourceClosedEventArgs
    {
        internal MediaStreamSourceClosedEventArgs(MediaStreamSourceClosedRequest request) => Request = request;
        public MediaStreamSourceClosedRequest Request { get; }
    }

    public sealed class MediaStreamSourceClosedRequest
    {
        internal MediaStreamSourceClosedRequest(MediaStreamSourceClosedReason reason) => Reason = reason;
        public MediaStreamSourceClosedReason Reason { get; }
    }

    public sealed class MediaStreamSample
    {
        MediaStreamSample(IBuffer buffer, TimeSpan timestamp)
        {
            Buffer = buffer;
            Timestamp = timestamp;
        }

        public IBuffer Buffer { get; }
        public TimeSpan Timestamp { get; }
        public TimeSpan Duration { get; set; }

        public static MediaStreamSample CreateFromBuffer(IBuffer buffer, TimeSpan timestamp) => new(buffer, timestamp);
    }

    public enum TimedMetadataKind
    {
        Caption = 0,
        Chapter = 1,
        Custom = 2,
        Data = 3,
        Description = 4,
        Subtitle = 5,
        ImageSubtitle = 6,
        Speech = 7,
    }

    public interface IMediaCue
    {
        TimeSpan StartTime { get; set; }
        TimeSpan Duration { get; set; }
        string Id { get; set; }
    }

    public sealed class SpeechCue : IMediaCue
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan Duration { get; set; }
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public int? StartPositionInInput { get; set; }
        public int? EndPositionInInput { get; set; }
    }

    public sealed class MediaCueEventArgs
    {
        internal MediaCueEventArgs(IMediaCue cue) => Cue = cue;
        public IMediaCue Cue { get; }
    }

    /// <summary>A track of timed cues; a MediaPlayer playing it fires them through RaiseCueEntered.</summary>
    public sealed class TimedMetadataTrack
    {
        readonly List<IMediaCue> cues = [];

        public TimedMetadataTrack(string id, string language, TimedMetadataKind kind)
        {
            Id = id;
            Language = language;
            TimedMetadataKind = kind;
        }

        public string Id { get; }
        public string Language { get; }
        public string Label { get; set; } = "";
        public TimedMetadataKind TimedMetadataKind { get; }
        public IReadOnlyList<IMediaCue> Cues => CueSnapshot();

        public event TypedEventHandler<TimedMetadataTrack, MediaCueEventArgs>? CueEntered;

        public void AddCue(IMediaCue cue)
        {
            lock (cues) cues.Add(cue);
        }

        internal IMediaCue[] CueSnapshot()
        {
            lock (cues) return cues.ToArray();
        }

        /// <summary>Stand-in: playback reaches a cue.</summary>
        internal void RaiseCueEntered(IMediaCue cue) => CueEntered?.Invoke(this, new MediaCueEventArgs(cue));
    }
}
