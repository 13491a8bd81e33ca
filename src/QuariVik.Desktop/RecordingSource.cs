/*
 * Captures a WASAPI input device by id into a StereoBuffer, read through a BufferedSource. Each
 * capture callback decodes the raw bytes to interleaved stereo floats and writes them to the
 * buffer. Decode errors and device stops are reported once through the callback given to Start,
 * after which incoming data is dropped.
 */
using System.Threading;
using QuariVik.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace QuariVik.Desktop;

sealed class RecordingSource : IDisposable
{
    readonly MMDevice device;
    readonly WasapiCapture capture;
    int failed;
    Action<string>? faulted;

    internal RecordingSource(
        MMDeviceEnumerator enumerator,
        string id,
        string channelError,
        int inputChannel = 0)
    {
        device = enumerator.GetDevice(id);
        try
        {
            capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 20);
            WaveFormat format = capture.WaveFormat;
            if (format.Channels is not 1 and not 2) throw new InvalidOperationException(channelError);
            // A channel number above the device's channel count is rejected before capture starts.
            if (inputChannel > format.Channels)
                throw new InvalidOperationException(
                    $"This device does not expose Input {inputChannel}. Choose another input channel.");
            SampleEncoding encoding = AudioEngine.GetEncoding(format);
            Buffer = new StereoBuffer(format.SampleRate / 5);
            Source = new BufferedSource(Buffer, format.SampleRate);
            float[] scratch = [];
            capture.DataAvailable += (_, e) =>
            {
                if (Failed) return;
                try
                {
                    // Two floats per frame: a 20 ms float stereo buffer at 48 kHz is 7680 bytes /
                    // 8-byte blocks = 960 frames = 1920 samples.
                    int samples = e.BytesRecorded / format.BlockAlign * 2;
                    if (scratch.Length < samples) scratch = new float[samples];
                    int produced = PcmDecoder.DecodeStereo(
                        e.Buffer.AsSpan(0, e.BytesRecorded), scratch,
                        format.Channels, encoding, inputChannel);
                    Buffer.Write(scratch.AsSpan(0, produced));
                }
                catch (Exception exception) { ReportFailure(exception.Message); }
            };
            capture.RecordingStopped += (_, e) => ReportFailure(
                e.Exception?.Message ?? "The recording device stopped.");
        }
        catch { capture?.Dispose(); device.Dispose(); throw; }
    }

    internal StereoBuffer Buffer { get; }
    internal BufferedSource Source { get; }
    internal bool Failed => Volatile.Read(ref failed) != 0;

    internal void Start(Action<string> onFault) { faulted = onFault; capture.StartRecording(); }

    void ReportFailure(string error)
    {
        // Only the first failure invokes the callback; later ones are ignored.
        if (Interlocked.Exchange(ref failed, 1) == 0) faulted?.Invoke(error);
    }

    public void Dispose()
    {
        // Marking failed first means a RecordingStopped event during or after disposal reports no
        // fault.
        Interlocked.Exchange(ref failed, 1);
        try { capture.Dispose(); }
        finally { device.Dispose(); }
    }
}
