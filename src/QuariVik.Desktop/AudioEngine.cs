using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using QuariVik.Core;

namespace QuariVik.Desktop;

/// <summary>
/// What to play: the guitar source, an optional file that replaces it (looped), the devices by
/// endpoint id (no output id means a sound check), the ASIO host and the microphone options.
/// </summary>
internal sealed record AudioRequest(
    SourceKind Kind,
    string? FilePath,
    string? InputId,
    string? OutputId,
    int? ProcessId,
    string? MicrophoneId,
    bool NoiseSuppression,
    int InputChannel);

/// <summary>
/// Meter and queue figures of the running chain; all zero with an empty Wave while idle.
/// </summary>
public sealed record AudioStats(
    float Left,
    float Right,
    float[] Wave,
    long Clipped,
    bool Limiting,
    bool Clipping,
    int Rate,
    double QueueMs,
    long Dropped,
    long Missing,
    float Guitar,
    float Microphone);

/// <summary>
/// Reads a stereo buffer as IEEE float stereo; an underrun reads as silence, so the chain never
/// stalls.
/// </summary>
internal sealed class BufferedSource(StereoBuffer buffer, int sampleRate) : ISampleProvider
{
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);

    public int Read(float[] output, int offset, int count)
    {
        // The buffer hands out whole frames; an odd trailing sample is silence.
        var frames = count & ~1;
        buffer.Read(output.AsSpan(offset, frames));
        if (frames < count) output[offset + frames] = 0;
        return count;
    }
}

/// <summary>
/// Builds and runs the audio chain: guitar source, optional microphone mix, then the meter and
/// limiter, played to an output or, for a sound check, pulled and recorded here.
/// </summary>
internal sealed class AudioEngine(bool demoMode) : IDisposable
{
    private const int SoundCheckRate = 48_000;
    private const int SoundCheckSeconds = 30;
    private volatile Run? run;

    internal event Action<string>? Faulted;
    internal event Action<string>? MicrophoneFaulted;

    // Set by the UI while audio runs; the chain reads them once per buffer.
    internal float Gain { get; set; } = 1;
    internal bool Muted { get; set; }
    internal bool Mono { get; set; }
    internal bool LimiterEnabled { get; set; }
    internal float GuitarGain { get; set; } = 1;
    internal float MicrophoneGain { get; set; } = 1;
    internal bool MicrophoneMuted { get; set; }
    internal float MicrophoneGateThreshold { get; set; }

    internal bool Running => run is not null;

    /// <summary>
    /// Active endpoints of one flow: Name is the device description ("CABLE Input"), AdapterName
    /// the interface's friendly name ("VB-Audio Virtual Cable").
    /// </summary>
    internal static AudioDevice[] Devices(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<AudioDevice>();
        foreach (var endpoint in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (endpoint)
            {
                var properties = endpoint.Properties;
                var name = properties[PropertyKeys.PKEY_Device_DeviceDesc]?.Value as string ?? endpoint.FriendlyName;
                devices.Add(new AudioDevice(endpoint.ID, name,
                    properties[PropertyKeys.PKEY_DeviceInterface_FriendlyName]?.Value as string));
            }
        }
        return [.. devices];
    }

    internal static SampleEncoding GetEncoding(WaveFormat format)
    {
        // WAVE_FORMAT_EXTENSIBLE names the real sample type in its sub-format.
        var encoding = format is WaveFormatExtensible extensible
            ? extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_PCM ? WaveFormatEncoding.Pcm
                : extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT ? WaveFormatEncoding.IeeeFloat
                : WaveFormatEncoding.Extensible
            : format.Encoding;
        return (encoding, format.BitsPerSample) switch
        {
            (WaveFormatEncoding.Pcm, 16) => SampleEncoding.Pcm16,
            (WaveFormatEncoding.Pcm, 24) => SampleEncoding.Pcm24,
            (WaveFormatEncoding.Pcm, 32) => SampleEncoding.Pcm32,
            (WaveFormatEncoding.IeeeFloat, 32) => SampleEncoding.Float32,
            _ => throw new InvalidOperationException(
                $"This device sends {format.BitsPerSample}-bit {encoding} audio. In Windows Sound settings, set its format to 16, 24 or 32 bit.")
        };
    }

    internal void Start(AudioRequest request)
    {
        Stop();
        var next = new Run();
        try { Build(next, request); }
        catch { next.Dispose(); throw; }
        run = next;
    }

    private void Build(Run next, AudioRequest request)
    {
        // Sources start only once the whole chain stands, so a failed build leaves nothing running.
        Action? start = null;
        ISampleProvider guitar;
        if (request.FilePath is { } path)
        {
            guitar = new RepeatingFile(next.Own(new AudioFileReader(path)));
            if (guitar.WaveFormat.Channels == 1) guitar = new MonoToStereoSampleProvider(guitar);
        }
        else if (request.Kind == SourceKind.TestTone) guitar = new StereoTone();
        else if (request.Kind == SourceKind.AsioTap)
        {
            var tap = next.Tap = next.Own(AsioTapCapture.Open(request.ProcessId
                ?? throw new InvalidOperationException("Choose the app under Amp sim or DAW.")));
            next.Queue = tap.Buffer;
            guitar = new BufferedSource(tap.Buffer, tap.SampleRate);
            start += () => tap.Start(ReportFault);
        }
        else
        {
            var input = next.Own(new RecordingSource(next.Enumerator, request.InputId
                    ?? throw new InvalidOperationException("Choose your guitar device under Input."),
                "Choose a mono or stereo guitar input, not a multichannel mix.", request.InputChannel));
            next.Queue = input.Buffer;
            guitar = input.Source;
            start += () => input.Start(ReportFault);
        }

        var rate = guitar.WaveFormat.SampleRate;
        var chain = guitar;
        if (request.MicrophoneId is { } microphoneId)
        {
            var microphone = next.Own(new RecordingSource(next.Enumerator, microphoneId,
                "Choose a mono or stereo microphone, not a multichannel mix."));
            ISampleProvider voice = microphone.Source;
            if (request.NoiseSuppression) voice = next.Own(new MicrophoneNoiseSuppression(Resample(voice, 48_000)));
            chain = next.Mixer = new MicrophoneMixer(guitar, Resample(voice, rate), () => GuitarGain,
                () => MicrophoneMuted ? 0 : MicrophoneGain, () => MicrophoneGateThreshold);
            // A microphone fault is only reported; the guitar goes on with a silent microphone.
            start += () => microphone.Start(error => MicrophoneFaulted?.Invoke(error));
        }
        next.Meter = new MeterProvider(chain, () => (Muted ? 0 : Gain, Mono, LimiterEnabled),
            demoMode ? new DemoAudioCue(rate) : null);

        if (request.OutputId is { } outputId)
        {
            var device = next.Own(next.Enumerator.GetDevice(outputId));
            var output = next.Own(new WasapiOut(device, AudioClientShareMode.Shared, true, 50));
            output.Init(next.Meter);
            output.PlaybackStopped += (_, e) => { if (e.Exception is { } error) ReportFault(error.Message); };
            start?.Invoke();
            output.Play();
        }
        else
        {
            // A sound check opens no output: the chain is pulled here at real-time pace and the
            // newest 30 seconds are kept.
            next.Recording = new StereoBuffer(rate * SoundCheckSeconds);
            next.Puller = new Thread(() => PullSoundCheck(next)) { IsBackground = true, Name = "QuariVik sound check" };
            start?.Invoke();
            next.Puller.Start();
        }
    }

    private static ISampleProvider Resample(ISampleProvider source, int rate) =>
        source.WaveFormat.SampleRate == rate ? source : new WdlResamplingSampleProvider(source, rate);

    private void ReportFault(string error) => Faulted?.Invoke(error);

    private void PullSoundCheck(Run current)
    {
        var rate = current.Meter.WaveFormat.SampleRate;
        // 10 ms blocks, pulled whenever the clock has moved past what was already taken.
        var block = new float[Math.Max(1, rate / 100) * 2];
        var clock = Stopwatch.StartNew();
        long pulledFrames = 0;
        try
        {
            while (!current.Stopping)
            {
                while (!current.Stopping && pulledFrames * 1000 < clock.ElapsedMilliseconds * rate)
                {
                    var read = current.Meter.Read(block, 0, block.Length) & ~1;
                    current.Recording!.Write(block.AsSpan(0, read));
                    pulledFrames += block.Length / 2;
                }
                Thread.Sleep(5);
            }
        }
        catch (Exception exception) { if (!current.Stopping) ReportFault(exception.Message); }
    }

    /// <summary>
    /// The sound check recorded so far, as interleaved stereo float at 48 kHz; empty when nothing
    /// was recorded.
    /// </summary>
    internal float[] FinishSoundCheck()
    {
        if (run is not { Recording: { } recording } current) return [];
        var samples = new float[recording.Stats.frames * 2];
        recording.Read(samples);
        var rate = current.Meter.WaveFormat.SampleRate;
        if (rate == SoundCheckRate || samples.Length == 0) return samples;
        var bytes = new byte[samples.Length * sizeof(float)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        using var stream = new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(rate, 2));
        var resampler = Resample(stream.ToSampleProvider(), SoundCheckRate);
        var resampled = new List<float>();
        var block = new float[SoundCheckRate / 10 * 2];
        for (int read; (read = resampler.Read(block, 0, block.Length)) > 0;) resampled.AddRange(block.AsSpan(0, read & ~1));
        return [.. resampled];
    }

    internal AudioStats Snapshot()
    {
        if (run is not { } current) return new AudioStats(0, 0, [], 0, false, false, 0, 0, 0, 0, 0, 0);
        var (left, right, wave, clipped, limiting, clipping) = current.Meter.Snapshot();
        var rate = current.Meter.WaveFormat.SampleRate;
        var (frames, dropped, missing) = current.Queue?.Stats ?? (0, 0, 0);
        var (guitar, microphone) = current.Mixer?.Levels ?? (0, 0);
        return new AudioStats(left, right, wave, clipped, limiting, clipping, rate, frames * 1000.0 / rate,
            dropped + (current.Tap?.DroppedFrames ?? 0), missing, guitar, microphone);
    }

    internal void Stop()
    {
        var current = run;
        run = null;
        current?.Dispose();
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Everything one run created, disposed in reverse order of creation.
    /// </summary>
    private sealed class Run : IDisposable
    {
        private readonly List<IDisposable> owned = [];
        private MMDeviceEnumerator? enumerator;
        internal MeterProvider Meter = null!;
        internal MicrophoneMixer? Mixer;
        internal StereoBuffer? Queue;
        internal AsioTapCapture? Tap;
        internal StereoBuffer? Recording;
        internal Thread? Puller;
        internal volatile bool Stopping;

        /// <summary>
        /// Created on first use, so WASAPI is opened only for the devices a request names.
        /// </summary>
        internal MMDeviceEnumerator Enumerator => enumerator ??= Own(new MMDeviceEnumerator());

        internal T Own<T>(T item) where T : IDisposable
        {
            owned.Add(item);
            return item;
        }

        public void Dispose()
        {
            Stopping = true;
            if (Puller?.IsAlive == true) Puller.Join();
            for (var index = owned.Count - 1; index >= 0; index--) owned[index].Dispose();
        }
    }
}
