/*
 * Checks the pure signal building blocks with small hand-made inputs: PCM decoding to interleaved
 * stereo floats, the linked stereo limiter, gain clamping, the microphone gate's attack, hold and
 * release, the demo cue's timing, and the stereo ring buffer's wrap, overflow and underrun counts.
 */
using QuariVik.Core;
using Xunit;

namespace QuariVik.Tests;

public class PcmDecoderTests
{
    [Fact]
    public void DecodesEachEncodingToStereoFloats()
    {
        var output = new float[2];
        byte[] pcm16 = [0x00, 0x40, 0x00, 0xC0];
        // The return value is the number of floats written, here two for one stereo frame.
        Assert.Equal(2, PcmDecoder.DecodeStereo(pcm16, output, 2, SampleEncoding.Pcm16));
        Assert.Equal([0.5f, -0.5f], output);

        byte[] pcm24 = [0x00, 0x00, 0x40, 0x00, 0x00, 0xC0];
        PcmDecoder.DecodeStereo(pcm24, output, 2, SampleEncoding.Pcm24);
        Assert.Equal([0.5f, -0.5f], output);

        byte[] pcm32 = [0x00, 0x00, 0x00, 0x40, 0x00, 0x00, 0x00, 0xC0];
        PcmDecoder.DecodeStereo(pcm32, output, 2, SampleEncoding.Pcm32);
        Assert.Equal([0.5f, -0.5f], output);

        var float32 = new byte[8];
        BitConverter.TryWriteBytes(float32.AsSpan(0, 4), 0.25f);
        BitConverter.TryWriteBytes(float32.AsSpan(4, 4), float.NaN);
        PcmDecoder.DecodeStereo(float32, output, 2, SampleEncoding.Float32);
        // A NaN sample decodes to 0.
        Assert.Equal([0.25f, 0f], output);
    }

    [Fact]
    public void MonoFramesAndSingleInputChannelsGoToBothSides()
    {
        var output = new float[4];
        byte[] mono = [0x00, 0x40, 0x00, 0xC0];
        // Each mono sample is copied to both sides, so two input samples yield four floats.
        Assert.Equal(4, PcmDecoder.DecodeStereo(mono, output, 1, SampleEncoding.Pcm16));
        Assert.Equal([0.5f, 0.5f, -0.5f, -0.5f], output);

        byte[] stereo = [0x00, 0x40, 0x00, 0xC0];
        // inputChannel counts from 1 and sends just that channel to both sides.
        PcmDecoder.DecodeStereo(stereo, output, 2, SampleEncoding.Pcm16, inputChannel: 1);
        Assert.Equal([0.5f, 0.5f], output[..2]);
        PcmDecoder.DecodeStereo(stereo, output, 2, SampleEncoding.Pcm16, inputChannel: 2);
        Assert.Equal([-0.5f, -0.5f], output[..2]);
    }

    [Fact]
    public void RejectsMultichannelIncompleteFramesAndShortOutput()
    {
        // In order: six channels are refused, 5 bytes is not a whole number of 4-byte frames, 8
        // bytes need 4 floats but only 2 fit, and channel 2 does not exist in mono input.
        Assert.Throws<ArgumentException>(() => PcmDecoder.DecodeStereo(new byte[12], new float[4], 6, SampleEncoding.Pcm16));
        Assert.Throws<ArgumentException>(() => PcmDecoder.DecodeStereo(new byte[5], new float[4], 2, SampleEncoding.Pcm16));
        Assert.Throws<ArgumentException>(() => PcmDecoder.DecodeStereo(new byte[8], new float[2], 2, SampleEncoding.Pcm16));
        Assert.Throws<ArgumentOutOfRangeException>(() => PcmDecoder.DecodeStereo(new byte[2], new float[2], 1, SampleEncoding.Pcm16, 2));
    }
}

public class OutputLimiterTests
{
    [Fact]
    public void HoldsPeaksAtTheCeilingThenRecoversAndResets()
    {
        var limiter = new OutputLimiter(48000);
        float left = 2, right = -1;
        // Both sides get the same gain: left 2 is brought to the ceiling, so right -1 ends at half
        // of it.
        Assert.True(limiter.Process(ref left, ref right));
        Assert.Equal(OutputLimiter.Ceiling, left, 5);
        Assert.Equal(-OutputLimiter.Ceiling / 2, right, 5);

        float quietLeft = 0.5f, quietRight = 0.5f;
        // Process returns false for this quiet sample, yet the sample is still reduced while the
        // gain recovers.
        Assert.False(limiter.Process(ref quietLeft, ref quietRight));
        Assert.True(quietLeft < 0.5f);
        for (var i = 0; i < 48000; i++)
        {
            quietLeft = quietRight = 0.5f;
            limiter.Process(ref quietLeft, ref quietRight);
        }
        // After 48000 samples (one second at this rate) the gain is back to unity within 3
        // decimals.
        Assert.Equal(0.5f, quietLeft, 3);

        left = 2; right = 2;
        limiter.Process(ref left, ref right);
        // Reset drops the reduction at once, so the next quiet sample passes unchanged.
        limiter.Reset();
        quietLeft = quietRight = 0.5f;
        limiter.Process(ref quietLeft, ref quietRight);
        Assert.Equal(0.5f, quietLeft);
    }
}

public class SignalTests
{
    [Fact]
    public void ApplyGainClampsReportsClippingAndSilencesNonFiniteSamples()
    {
        Assert.Equal(0.5f, Signal.ApplyGain(0.25f, 2, out var clipped));
        Assert.False(clipped);
        Assert.Equal(1f, Signal.ApplyGain(0.75f, 2, out clipped));
        Assert.True(clipped);
        Assert.Equal(-1f, Signal.ApplyGain(-0.75f, 2, out clipped));
        Assert.True(clipped);
        // A non-finite input becomes 0 and is not reported as clipped.
        Assert.Equal(0f, Signal.ApplyGain(float.PositiveInfinity, 1, out clipped));
        Assert.False(clipped);
    }
}

public class MicrophoneGateTests
{
    [Fact]
    public void ThresholdZeroPassesAtUnity()
    {
        var gate = new MicrophoneGate(48000);
        Assert.Equal(1f, gate.NextGain(0, 0));
    }

    [Fact]
    public void OpensRampsHoldsAndClosesBelowTheHysteresis()
    {
        var gate = new MicrophoneGate(1000);
        // At 1 kHz the attack is 3 frames, the hold 120 frames and the release 100 frames.
        Assert.Equal(0f, gate.NextGain(0.05f, 0.1f));
        // The gate opens only once the level reaches the threshold, then steps 1/3 per frame: 1/3,
        // 2/3, 1.
        Assert.Equal(1f / 3, gate.NextGain(0.1f, 0.1f), 5);
        gate.NextGain(0.1f, 0.1f);
        Assert.Equal(1f, gate.NextGain(0.1f, 0.1f), 5);
        // Above 0.631 of the threshold the open gate stays open without counting down.
        for (var i = 0; i < 500; i++) Assert.Equal(1f, gate.NextGain(0.065f, 0.1f), 5);
        // Below it, the hold runs out and the gain falls away.
        for (var i = 0; i < 120; i++) Assert.Equal(1f, gate.NextGain(0.06f, 0.1f), 5);
        Assert.True(gate.NextGain(0.06f, 0.1f) < 1f);
        for (var i = 0; i < 100; i++) gate.NextGain(0.06f, 0.1f);
        Assert.Equal(0f, gate.NextGain(0.06f, 0.1f));
    }
}

public class DemoAudioCueTests
{
    [Fact]
    public void FirstIntervalIsUntouchedThenTheCueDucksAndMixes()
    {
        const int rate = 1000;
        var cue = new DemoAudioCue(rate);
        var dry = Enumerable.Repeat(0.5f, rate * 15 * 2).ToArray();
        // The 15 seconds of stereo frames here are left alone; the cue keeps counting frames
        // across Apply calls, so the next call continues from frame 15000.
        cue.Apply(dry);
        Assert.All(dry, sample => Assert.Equal(0.5f, sample));

        var next = Enumerable.Repeat(0.5f, 400).ToArray();
        cue.Apply(next);
        // Frame 0 starts the fade-in; by frame 51 the dry signal is at a quarter plus the tone.
        Assert.Equal(0.5f, next[0]);
        const int frame = 51;
        Assert.Equal(next[frame * 2], next[frame * 2 + 1]);
        var tone = next[frame * 2] - 0.125f;
        Assert.InRange(Math.Abs(tone), 0.05f, 0.14f);
    }
}

public class StereoBufferTests
{
    [Fact]
    public void ReadsComeBackInOrderAcrossTheWrap()
    {
        var buffer = new StereoBuffer(4);
        buffer.Write([1, 1, 2, 2, 3, 3]);
        var read = new float[4];
        // Two frames are read, and the second write then wraps to fill all four slots.
        buffer.Read(read);
        buffer.Write([4, 4, 5, 5, 6, 6]);
        var rest = new float[8];
        buffer.Read(rest);
        Assert.Equal([1f, 1, 2, 2], read);
        Assert.Equal([3f, 3, 4, 4, 5, 5, 6, 6], rest);
        // Stats are (frames buffered, frames dropped, underruns).
        Assert.Equal((0, 0L, 0L), buffer.Stats);
    }

    [Fact]
    public void OverflowKeepsTheNewestFramesAndUnderrunZeroFills()
    {
        var buffer = new StereoBuffer(2);
        buffer.Write([1, 1, 2, 2]);
        buffer.Write([3, 3]);
        buffer.Write([4, 4, 5, 5, 6, 6]);
        // Capacity is 2. The second write drops frame 1 and the third drops frames 2, 3 and 4,
        // keeping 5 and 6: four dropped in all.
        Assert.Equal((2, 4L, 0L), buffer.Stats);
        var read = new float[6];
        buffer.Read(read);
        Assert.Equal([5f, 5, 6, 6, 0, 0], read);
        // Three frames are asked for but only two are stored, so the last frame is zero-filled and
        // counted as one underrun.
        Assert.Equal((0, 4L, 1L), buffer.Stats);
    }

    [Fact]
    public void OddLengthsThrow()
    {
        var buffer = new StereoBuffer(2);
        // Lengths must be whole stereo frames.
        Assert.Throws<ArgumentException>(() => buffer.Write(new float[3]));
        Assert.Throws<ArgumentException>(() => buffer.Read(new float[1]));
    }
}
