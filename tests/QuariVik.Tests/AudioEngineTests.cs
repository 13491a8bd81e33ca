/*
 * Drives the audio path as a whole and piece by piece. AudioEngine runs live sound checks for a
 * few hundred milliseconds, and the tests check its recorded sample and its meter snapshots.
 * MeterProvider, MicrophoneMixer, MicrophoneNoiseSuppression and RepeatingFile are fed synthetic
 * input directly. Pitch is estimated from zero crossings of the left channel, and levels are
 * chosen so each expected value can be worked out by hand.
 */
using NAudio.Wave;
using QuariVik.Core;
using QuariVik.Desktop;
using Xunit;

namespace QuariVik.Tests;

/// <summary>
/// A stereo source of constant samples; Available limits how many samples one read returns.
/// </summary>
internal sealed class ConstantSource(float left, float right, int rate = 48000) : ISampleProvider
{
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
    public float Left { get; set; } = left;
    public float Right { get; set; } = right;
    /// <summary>
    /// Caps the number of floats each Read returns; at 0, Read returns nothing, which the gate test
    /// uses as a microphone with no data.
    /// </summary>
    public int Available { get; set; } = int.MaxValue;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = Math.Min(count, Available);
        for (var index = 0; index < read; index++) buffer[offset + index] = index % 2 == 0 ? Left : Right;
        return read;
    }
}

/// <summary>
/// A stereo IEEE float WAV file in the temporary folder, deleted on dispose.
/// </summary>
internal sealed class TemporaryWave : IDisposable
{
    /// <summary>
    /// Path comes from a property initializer, so it is set before this body opens it, and
    /// disposing the writer at the end of the body finishes the file before any test reads it.
    /// </summary>
    public TemporaryWave(float[] samples, int rate)
    {
        using var writer = new WaveFileWriter(Path, WaveFormat.CreateIeeeFloatWaveFormat(rate, 2));
        writer.WriteSamples(samples, 0, samples.Length);
    }

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"quarivik-{Guid.NewGuid():N}.wav");

    public void Dispose() => File.Delete(Path);
}

public class AudioEngineTests
{
    /// <summary>
    /// Only the source kind and file path vary; every other request field stays null, false or 0 in
    /// these tests.
    /// </summary>
    private static AudioRequest SoundCheck(SourceKind kind, string? file = null) =>
        new(kind, file, null, null, null, null, false, 0);

    /// <summary>
    /// FinishSoundCheck runs while the engine is still running, and Stop comes after it. The sleep
    /// sets roughly how much audio comes back, about 19200 stereo frames for the default 400 ms.
    /// </summary>
    private static float[] RunSoundCheck(AudioEngine engine, AudioRequest request, int milliseconds = 400)
    {
        engine.Start(request);
        Thread.Sleep(milliseconds);
        var sample = engine.FinishSoundCheck();
        engine.Stop();
        return sample;
    }

    [Fact]
    public void SoundCheckOfTheTestToneRecordsA440HzLeftChannelAndMetersIt()
    {
        using var engine = new AudioEngine(demoMode: false);
        engine.Start(SoundCheck(SourceKind.TestTone));
        Thread.Sleep(500);
        var running = engine.Snapshot();
        var sample = engine.FinishSoundCheck();
        engine.Stop();

        Assert.Equal(48000, running.Rate);
        Assert.True(running.Left > 0.1f);
        Assert.Equal(0f, running.Right);
        Assert.Equal(128, running.Wave.Length);
        Assert.False(engine.Running);
        var idle = engine.Snapshot();
        Assert.Equal((0f, 0f, 0), (idle.Left, idle.Right, idle.Rate));
        Assert.Empty(idle.Wave);

        var frames = sample.Length / 2;
        // 500 ms at 48 kHz would be 24000 frames; asking only for more than 9600 (200 ms) leaves
        // room for start-up.
        Assert.True(frames > 9600, $"only {frames} frames recorded");
        Assert.All(Enumerable.Range(0, frames), frame => Assert.Equal(0f, sample[frame * 2 + 1]));
        // Counts sign changes between neighbouring left samples. A sine changes sign twice per
        // cycle, so frequency = crossings / 2 / (frames / 48000). For example, 440 Hz over 24000
        // frames gives about 440 crossings, and 440 * 48000 / 2 / 24000 = 440.
        var crossings = Enumerable.Range(1, frames - 1).Count(frame => sample[(frame - 1) * 2] < 0 != sample[frame * 2] < 0);
        Assert.InRange(crossings * 48000.0 / 2 / frames, 420, 460);
    }

    [Fact]
    public void SoundCheckOfAFileLoopsIt()
    {
        // 2400 frames (50 ms) whose left channel rises by 1/4800 per frame, with the right channel
        // its negative, so every frame differs and an exact match marks a restart of the clip.
        var clip = Enumerable.Range(0, 2400 * 2).Select(index => (index % 2 == 0 ? 1 : -1) * (index / 2) / 4800f).ToArray();
        using var file = new TemporaryWave(clip, 48000);
        using var engine = new AudioEngine(demoMode: false);
        // A file path is passed with the TestTone kind, and the assertions expect the file rather
        // than the tone to be recorded.
        var sample = RunSoundCheck(engine, SoundCheck(SourceKind.TestTone, file.Path));

        Assert.True(sample.Length > clip.Length * 3);
        // Exact equality of the first and third copies shows that a 48 kHz file comes through with
        // no gain change or resampling.
        Assert.Equal(clip, sample[..clip.Length]);
        Assert.Equal(clip, sample[(clip.Length * 2)..(clip.Length * 3)]);
    }

    [Fact]
    public void ASoundCheckAtAnotherRateComesBackAtFortyEightKilohertz()
    {
        // 1 kHz at 24 kHz: read as 48 kHz without resampling it would sound at 2 kHz.
        var clip = Enumerable.Range(0, 2400 * 2).Select(index => 0.5f * MathF.Sin(2 * MathF.PI * 1000 * (index / 2) / 24000f)).ToArray();
        using var file = new TemporaryWave(clip, 24000);
        using var engine = new AudioEngine(demoMode: false);
        var sample = RunSoundCheck(engine, SoundCheck(SourceKind.TestTone, file.Path));

        var frames = sample.Length / 2;
        Assert.True(frames > 9600, $"only {frames} frames recorded");
        var crossings = Enumerable.Range(1, frames - 1).Count(frame => sample[(frame - 1) * 2] < 0 != sample[frame * 2] < 0);
        // The crossing estimate assumes 48 kHz, so it lands near 1000 only if the engine converted
        // the 24 kHz file.
        Assert.InRange(crossings * 48000.0 / 2 / frames, 950, 1050);
    }

    [Fact]
    public void AFileThatCannotBeOpenedFailsTheStartAndLeavesNothingRunning()
    {
        using var engine = new AudioEngine(demoMode: false);
        Assert.Throws<FileNotFoundException>(() => engine.Start(SoundCheck(SourceKind.TestTone, Path.Combine(Path.GetTempPath(), $"quarivik-missing-{Guid.NewGuid():N}.wav"))));
        Assert.False(engine.Running);
    }

    [Fact]
    public void MutedGivesSilenceAndMonoCentres()
    {
        using var engine = new AudioEngine(demoMode: false) { Muted = true };
        Assert.All(RunSoundCheck(engine, SoundCheck(SourceKind.TestTone), 200), sample => Assert.Equal(0f, sample));

        // The engine is reused, so this run also shows that Start works again after Stop.
        engine.Muted = false;
        engine.Mono = true;
        var centred = RunSoundCheck(engine, SoundCheck(SourceKind.TestTone), 200);
        Assert.Contains(centred, sample => sample > 0.05f);
        // Mono makes the two sides equal in every frame; the 0.05 and 0.06 bounds pin the level of
        // the left-only tone once it is shared by both sides.
        Assert.All(Enumerable.Range(0, centred.Length / 2), frame => Assert.Equal(centred[frame * 2], centred[frame * 2 + 1]));
        Assert.True(centred.Max() <= 0.06f);
    }

    [Fact]
    public void GetEncodingReadsPlainAndExtensibleFormatsAndRefusesOthers()
    {
        Assert.Equal(SampleEncoding.Pcm16, AudioEngine.GetEncoding(new WaveFormat(48000, 16, 2)));
        Assert.Equal(SampleEncoding.Pcm24, AudioEngine.GetEncoding(new WaveFormat(48000, 24, 2)));
        Assert.Equal(SampleEncoding.Pcm32, AudioEngine.GetEncoding(new WaveFormat(48000, 32, 2)));
        Assert.Equal(SampleEncoding.Float32, AudioEngine.GetEncoding(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
        // The test expects a 24-bit extensible format to read as PCM and a 32-bit one as float.
        Assert.Equal(SampleEncoding.Pcm24, AudioEngine.GetEncoding(new WaveFormatExtensible(48000, 24, 2)));
        Assert.Equal(SampleEncoding.Float32, AudioEngine.GetEncoding(new WaveFormatExtensible(48000, 32, 2)));
        Assert.Throws<InvalidOperationException>(() => AudioEngine.GetEncoding(new WaveFormat(48000, 8, 2)));
        Assert.Throws<InvalidOperationException>(() => AudioEngine.GetEncoding(WaveFormat.CreateALawFormat(8000, 1)));
    }
}

public class MeterProviderTests
{
    [Fact]
    public void LimitingIsFlaggedAndHeldForHalfASecond()
    {
        // At 1 kHz each 200-float block is 100 frames, or 100 ms, so the half-second hold can be
        // counted in reads.
        var source = new ConstantSource(1, 1, rate: 1000);
        // The first settings value acts as a gain (see the next test); with the third value true,
        // output stays under OutputLimiter.Ceiling.
        var meter = new MeterProvider(source, () => (1, false, true), null);
        var block = new float[200];
        meter.Read(block, 0, block.Length);
        Assert.InRange(block.Max(), 0f, OutputLimiter.Ceiling + 1e-6f);
        Assert.True(meter.Snapshot().Limiting);

        source.Left = source.Right = 0.1f;
        // Four quiet blocks make 400 ms, still within the hold; the fifth reaches 500 ms and
        // clears the flag.
        for (var index = 0; index < 4; index++) meter.Read(block, 0, block.Length);
        Assert.True(meter.Snapshot().Limiting);
        meter.Read(block, 0, block.Length);
        Assert.False(meter.Snapshot().Limiting);
        Assert.Equal(0, meter.Snapshot().Clipped);
    }

    [Fact]
    public void ClippedSamplesAreCountedAndPeaksDecay()
    {
        var source = new ConstantSource(0.75f, 0.25f);
        // 96 floats are 48 frames. With gain 2 the left channel's 0.75 becomes 1.5, is clamped to
        // 1 and is counted once per frame, giving 48; the right channel's 0.25 becomes 0.5 and
        // does not clip.
        var meter = new MeterProvider(source, () => (2, false, false), null);
        var block = new float[96];
        meter.Read(block, 0, block.Length);
        var loud = meter.Snapshot();
        Assert.Equal(48, loud.Clipped);
        Assert.True(loud.Clipping);
        Assert.Equal(1f, loud.Left);
        Assert.Equal(0.5f, loud.Right);

        source.Left = source.Right = 0;
        // Over 48 silent frames each peak falls to three quarters, 1 to 0.75 and 0.5 to 0.375;
        // Clipped is a running total.
        meter.Read(block, 0, block.Length);
        var quiet = meter.Snapshot();
        Assert.Equal(0.75f, quiet.Left);
        Assert.Equal(0.375f, quiet.Right);
        Assert.Equal(48, quiet.Clipped);
    }

    [Fact]
    public void WaveformPicksEvenlySpacedLeftSamples()
    {
        var ramp = new RampSource();
        var meter = new MeterProvider(ramp, () => (1, false, false), null);
        // 960 frames spread over 128 points gives a step of 7.5 frames. Point 1 is frame 7 and
        // point 127 is frame 952 (127 * 7.5 = 952.5), each read as frame / 1000. The right
        // channel's -1 never appears.
        meter.Read(new float[1920], 0, 1920);
        var wave = meter.Snapshot().Wave;
        Assert.Equal(128, wave.Length);
        Assert.Equal(0f, wave[0]);
        Assert.Equal(7 / 1000f, wave[1], 6);
        Assert.Equal(952 / 1000f, wave[127], 6);
    }

    private sealed class RampSource : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public int Read(float[] buffer, int offset, int count)
        {
            for (var index = 0; index < count; index++) buffer[offset + index] = index % 2 == 0 ? index / 2 / 1000f : -1;
            return count;
        }
    }
}

public class MicrophoneMixerTests
{
    [Fact]
    public void MixesTrimmedGuitarWithGainedMicrophoneAtHalfLevel()
    {
        // Guitar trim 2, microphone gain 0.5 and gate threshold 0. Left is (0.4 * 2 + 0.2 * 0.5) /
        // 2 and right is (0.2 * 2 + 0.6 * 0.5) / 2.
        var mixer = new MicrophoneMixer(new ConstantSource(0.4f, 0.2f), new ConstantSource(0.2f, 0.6f), () => 2, () => 0.5f, () => 0);
        var output = new float[4];
        Assert.Equal(4, mixer.Read(output, 0, 4));
        Assert.Equal((0.8f + 0.1f) / 2, output[0], 6);
        Assert.Equal((0.4f + 0.3f) / 2, output[1], 6);
        // Levels are each source's peak after trim or gain, taken over both channels: max(0.8,
        // 0.4) for the guitar and max(0.1, 0.3) for the microphone.
        Assert.Equal((0.8f, 0.3f), mixer.Levels);
    }

    [Fact]
    public void TheGateClosesOnAQuietMicrophoneAndAShortReadIsSilence()
    {
        var microphone = new ConstantSource(0.01f, 0.01f);
        // With the microphone at 0.01 and the threshold at 0.1, the gate stays shut and only the
        // halved guitar (0.4 / 2) is heard.
        var mixer = new MicrophoneMixer(new ConstantSource(0.4f, 0.4f), microphone, () => 1, () => 1, () => 0.1f);
        var output = new float[200];
        mixer.Read(output, 0, output.Length);
        Assert.All(output, sample => Assert.Equal(0.2f, sample, 6));

        microphone.Left = microphone.Right = 0.8f;
        // A loud microphone that returns no samples must add silence, so the open mixer still
        // outputs 0.2.
        microphone.Available = 0;
        var ungated = new MicrophoneMixer(new ConstantSource(0.4f, 0.4f), microphone, () => 1, () => 1, () => 0);
        ungated.Read(output, 0, output.Length);
        Assert.All(output, sample => Assert.Equal(0.2f, sample, 6));
    }
}

public class MicrophoneNoiseSuppressionTests
{
    [Fact]
    public void RefusesAnythingButFortyEightKilohertzStereo()
    {
        Assert.Throws<ArgumentException>(() => new MicrophoneNoiseSuppression(new ConstantSource(0.5f, 0.5f, rate: 44100)));
        Assert.Throws<ArgumentException>(() => new MicrophoneNoiseSuppression(new ConstantSource(0, 0).ToMono()));
    }

    [Fact]
    public void OutputLagsOneFrameAndIsTheSameOnBothSides()
    {
        Assert.True(MicrophoneNoiseSuppression.IsAvailable());
        using var suppression = new MicrophoneNoiseSuppression(new ConstantSource(0.5f, 0.25f));
        // Two frames of 480 stereo samples (10 ms each at 48 kHz), as 1920 floats.
        var output = new float[480 * 2 * 2];
        // The first read ends inside the first frame, so that frame spans two buffers.
        suppression.Read(output, 0, 700);
        suppression.Read(output, 700, output.Length - 700);
        // The first 960 floats, one whole frame, are the lag. After that every sample is 0.375,
        // the mean of 0.5 and 0.25, on both sides.
        Assert.All(output[..960], sample => Assert.Equal(0f, sample));
        Assert.All(output[960..], sample => Assert.Equal(0.375f, sample));
    }
}

public class RepeatingFileTests
{
    [Fact]
    public void AnEmptyFileGivesSilenceWithoutLoopingForever()
    {
        using var file = new TemporaryWave([], 48000);
        using var reader = new AudioFileReader(file.Path);
        // The buffer is prefilled with 1 so that zeros prove silence was written; all 64 are
        // reported even though the file is empty.
        var output = Enumerable.Repeat(1f, 64).ToArray();
        Assert.Equal(64, new RepeatingFile(reader).Read(output, 0, 64));
        Assert.All(output, sample => Assert.Equal(0f, sample));
    }
}
