// Stand-in for the Windows platform API (Windows.Media.MediaProperties), which does not exist off Windows.
namespace Windows.Media.MediaProperties
{
    public sealed class AudioEncodingProperties
    {
        public uint SampleRate { get; set; }
        public uint ChannelCount { get; set; }
        public uint BitsPerSample { get; set; }
        public string Subtype { get; set; } = "";

        public static AudioEncodingProperties CreatePcm(uint sampleRate, uint channelCount, uint bitsPerSample) => new()
        {
            SampleRate = sampleRate,
            ChannelCount = channelCount,
            BitsPerSample = bitsPerSample,
            Subtype = "PCM",
        };
    }

    public static class MediaEncodingSubtypes
    {
        public static string Float => "Float";
    }
}
