/*
 * Converts interleaved little-endian integer or float sample bytes into interleaved stereo floats,
 * one frame at a time. DecodeStereo checks the layout and uses BytesPerSample to find each
 * channel's sample. It passes each slice to Decode, which scales integer samples to roughly [-1,
 * 1) and turns non-finite floats into 0.
 */
namespace QuariVik.Core;

public enum SampleEncoding { Pcm16, Pcm24, Pcm32, Float32 }

public static class PcmDecoder
{
    public static int BytesPerSample(SampleEncoding format) => format switch
    {
        SampleEncoding.Pcm16 => 2,
        SampleEncoding.Pcm24 => 3,
        SampleEncoding.Pcm32 or SampleEncoding.Float32 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    /// <summary>
    /// An inputChannel of 0 keeps both channels, and mono input is copied to both outputs. A value
    /// from 1 to channels picks that 1-based channel and copies it to both outputs. Returns the
    /// number of floats written.
    /// </summary>
    public static int DecodeStereo(ReadOnlySpan<byte> input, Span<float> output, int channels, SampleEncoding format, int inputChannel = 0)
    {
        if (channels is not (1 or 2))
            throw new ArgumentException("Select a mono or stereo endpoint, not a multichannel mix.");
        if (inputChannel < 0 || inputChannel > channels)
            throw new ArgumentOutOfRangeException(nameof(inputChannel));
        int bytesPerSample = BytesPerSample(format);
        int frameBytes = bytesPerSample * channels;
        if (input.Length % frameBytes != 0) throw new ArgumentException("Incomplete PCM frame.");
        int frames = input.Length / frameBytes;
        if (output.Length < frames * 2) throw new ArgumentException("Output buffer too small.");

        for (int frame = 0; frame < frames; frame++)
        {
            // Example: for Pcm24 stereo with inputChannel 2, frame 3 gives frameBytes 6 and an
            // offset of 18 + 1*3 = 21.
            int offset = frame * frameBytes + Math.Max(0, inputChannel - 1) * bytesPerSample;
            float left = Decode(input.Slice(offset, bytesPerSample), format);
            output[frame * 2] = left;
            output[frame * 2 + 1] = channels == 1 || inputChannel != 0
                ? left
                : Decode(input.Slice(offset + bytesPerSample, bytesPerSample), format);
        }
        return frames * 2;
    }

    private static float Decode(ReadOnlySpan<byte> bytes, SampleEncoding format)
    {
        return format switch
        {
            SampleEncoding.Pcm16 => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768f,
            SampleEncoding.Pcm24 => ((bytes[0] | (bytes[1] << 8) | (bytes[2] << 16)) << 8 >> 8) / 8388608f,
            SampleEncoding.Pcm32 => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648f,
            SampleEncoding.Float32 => NormalizeFloat(BitConverter.Int32BitsToSingle(
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes))),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    private static float NormalizeFloat(float sample) => float.IsFinite(sample) ? sample : 0;
}
