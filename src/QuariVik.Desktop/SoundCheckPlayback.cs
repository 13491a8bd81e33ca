/*
 * Plays a buffer of interleaved 48 kHz stereo float samples on the WASAPI render endpoint with the
 * given ID, in shared mode. The constructor opens the device and prepares the output; Play starts
 * it. Stopped passes on the PlaybackStopped exception, which is null when playback ends normally.
 * Dispose releases output, stream and device.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace QuariVik.Desktop;

/// Plays an already-generated stream through one output.
internal sealed class SoundCheckPlayback : IDisposable
{
    private readonly MMDevice device;
    private readonly RawSourceWaveStream stream;
    private readonly WasapiOut output;

    internal event Action<Exception?>? Stopped;

    internal SoundCheckPlayback(string deviceId, float[] samples)
    {
        using var enumerator = new MMDeviceEnumerator();
        device = enumerator.GetDevice(deviceId);
        // Four bytes per float, so 96,000 samples give 384,000 bytes: 48,000 stereo frames, one
        // second.
        var bytes = new byte[samples.Length * sizeof(float)];
        System.Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        stream = new RawSourceWaveStream(new MemoryStream(bytes, false), WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2));
        try
        {
            // The true argument selects event-driven sync, and 50 is the latency in milliseconds.
            output = new WasapiOut(device, AudioClientShareMode.Shared, true, 50);
            output.Init(stream);
            output.PlaybackStopped += (_, e) => Stopped?.Invoke(e.Exception);
        }
        catch
        {
            // Releases what was already opened and rethrows, so no half-built instance reaches the
            // caller.
            output?.Dispose();
            stream.Dispose();
            device.Dispose();
            throw;
        }
    }

    internal void Play() => output.Play();

    public void Dispose()
    {
        // The finally block still releases the stream and device if disposing the output throws.
        try { output.Dispose(); }
        finally { stream.Dispose(); device.Dispose(); }
    }
}
