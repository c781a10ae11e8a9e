// Stand-in for the NLayer.NAudioSupport package (its Mp3FrameDecompressor), which is not served.
// NLayer itself is served, so this implements NAudio's IMp3FrameDecompressor by handing each frame
// NAudio has read to NLayer's managed decoder, and .mp3 files decode for real on any system.
using NAudio.Wave;

namespace NLayer.NAudioSupport;

public sealed class Mp3FrameDecompressor : IMp3FrameDecompressor
{
    readonly MpegFrameDecoder decoder = new();
    readonly FrameAdapter frame = new();

    // NLayer decodes to 32-bit float at the file's own rate and channel count; MediaVoice widens
    // and resamples from there.
    public Mp3FrameDecompressor(WaveFormat mp3Format) =>
        OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(mp3Format.SampleRate, mp3Format.Channels);

    public WaveFormat OutputFormat { get; }

    public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
    {
        this.frame.Load(frame);
        return decoder.DecodeFrame(this.frame, dest, destOffset);
    }

    // After a seek the decoder's carried state (bit reservoir, overlap) belongs to other frames.
    public void Reset() => decoder.Reset();

    public void Dispose() { }

    /// <summary>
    /// NLayer's view of one frame: the header fields, and a bit reader over the data that follows
    /// the 4-byte header and the optional 2-byte CRC.
    /// </summary>
    sealed class FrameAdapter : IMpegFrame
    {
        Mp3Frame frame = null!;
        int bit;

        public void Load(Mp3Frame next) { frame = next; Reset(); }

        byte Header(int index) => frame.RawData[index];
        public int SampleRate => frame.SampleRate;
        public int SampleRateIndex => (Header(2) >> 2) & 3;
        public int FrameLength => frame.FrameLength;
        public int BitRate => frame.BitRate;
        public MpegVersion Version => frame.MpegVersion switch
        {
            NAudio.Wave.MpegVersion.Version1 => MpegVersion.Version1,
            NAudio.Wave.MpegVersion.Version2 => MpegVersion.Version2,
            NAudio.Wave.MpegVersion.Version25 => MpegVersion.Version25,
            _ => MpegVersion.Unknown
        };
        public MpegLayer Layer => frame.MpegLayer switch
        {
            NAudio.Wave.MpegLayer.Layer1 => MpegLayer.LayerI,
            NAudio.Wave.MpegLayer.Layer2 => MpegLayer.LayerII,
            NAudio.Wave.MpegLayer.Layer3 => MpegLayer.LayerIII,
            _ => MpegLayer.Unknown
        };
        // Both libraries number the modes as the header does (stereo, joint, dual, mono).
        public MpegChannelMode ChannelMode => (MpegChannelMode)(int)frame.ChannelMode;
        public int ChannelModeExtension => frame.ChannelExtension;
        public int SampleCount => frame.SampleCount;
        public int BitRateIndex => frame.BitRateIndex;
        public bool IsCopyrighted => frame.Copyright;
        public bool HasCrc => frame.CrcPresent;
        // The CRC is not checked, so no frame is reported corrupted.
        public bool IsCorrupted => false;

        public void Reset() => bit = (frame.CrcPresent ? 6 : 4) * 8;

        public int ReadBits(int count)
        {
            // Most significant bit first; past the end of the frame reads zeros.
            var value = 0;
            for (var i = 0; i < count; i++, bit++)
            {
                var index = bit >> 3;
                var b = index < frame.RawData.Length ? frame.RawData[index] >> (7 - (bit & 7)) & 1 : 0;
                value = value << 1 | b;
            }
            return value;
        }
    }
}
