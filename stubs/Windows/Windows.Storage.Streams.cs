// Stand-in for the Windows platform API (Windows.Storage.Streams), which does not exist off Windows.
namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    /// <summary>A random-access stream of bytes held in memory.</summary>
    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        ulong Position { get; }
        void Seek(ulong position);
    }

    /// <summary>Stand-in: an IRandomAccessStream over a .NET stream.</summary>
    internal sealed class NetRandomAccessStream(Stream stream) : IRandomAccessStream
    {
        internal Stream Stream { get; } = stream;
        public ulong Size => (ulong)Stream.Length;
        public ulong Position => (ulong)Stream.Position;
        public void Seek(ulong position) => Stream.Position = (long)position;
        public void Dispose() => Stream.Dispose();
    }

    /// <summary>Stand-in: an IBuffer over a byte array.</summary>
    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        internal byte[] Bytes { get; } = bytes;
        public uint Capacity => (uint)Bytes.Length;
        public uint Length { get; set; } = (uint)bytes.Length;
    }

    public sealed class DataWriter : IDisposable
    {
        MemoryStream pending = new();

        public DataWriter() { }

        public void WriteBytes(byte[] value) => pending.Write(value, 0, value.Length);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(pending.ToArray());
            pending = new MemoryStream();
            return buffer;
        }

        public void Dispose() => pending.Dispose();
    }
}

namespace System.IO
{
    using global::Windows.Storage.Streams;

    /// <summary>Converts between .NET streams and WinRT streams, as on Windows.</summary>
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new NetRandomAccessStream(stream);

        /// <summary>The .NET stream over a WinRT stream.</summary>
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream) => windowsRuntimeStream switch
        {
            NetRandomAccessStream net => net.Stream,
            global::Windows.Media.SpeechSynthesis.SpeechSynthesisStream speech => new MemoryStream(speech.Data, writable: false),
            _ => throw new NotSupportedException("Unknown stream."),
        };
    }
}
