/*
 * Combines two streams: each Read pulls a buffer from the guitar provider, which sets the output
 * format and length, then reads as many microphone samples. It scales the microphone by its gain
 * and a per-frame gate gain, and averages both streams in place. Peak levels of both are kept with
 * a slow decay for Levels.
 */
using QuariVik.Core;
using NAudio.Wave;

namespace QuariVik.Desktop;

/// <summary>
/// Mixes a gated microphone stream into the guitar stream. Gains and the gate threshold are
/// read once per buffer; interleaved stereo samples are matched one for one between the streams.
/// </summary>
sealed class MicrophoneMixer : ISampleProvider
{
    readonly ISampleProvider guitar;
    readonly ISampleProvider microphone;
    readonly Func<float> guitarGain;
    readonly Func<float> microphoneGain;
    readonly Func<float> gateThreshold;
    readonly MicrophoneGate gate;
    float[] micSamples;
    /// <summary>
    /// Volatile so a reader of Levels on another thread sees the values written at the end of each
    /// Read.
    /// </summary>
    volatile float guitarLevel, micLevel;

    public MicrophoneMixer(
        ISampleProvider guitar,
        ISampleProvider microphone,
        Func<float> guitarGain,
        Func<float> microphoneGain,
        Func<float> gateThreshold)
    {
        this.guitar = guitar;
        this.microphone = microphone;
        this.guitarGain = guitarGain;
        this.microphoneGain = microphoneGain;
        this.gateThreshold = gateThreshold;
        gate = new MicrophoneGate(guitar.WaveFormat.SampleRate);
        micSamples = [];
    }

    public WaveFormat WaveFormat => guitar.WaveFormat;
    internal (float guitar, float microphone) Levels => (guitarLevel, micLevel);

    public int Read(float[] output, int offset, int count)
    {
        int read = guitar.Read(output, offset, count);
        // The scratch buffer only grows, so it is reallocated only when a larger request arrives.
        if (micSamples.Length < read) micSamples = new float[read];
        int micRead = microphone.Read(micSamples, 0, read);
        float micGain = microphoneGain();
        float guitarTrim = guitarGain();
        float threshold = gateThreshold();
        float guitarPeak = 0, micPeak = 0;
        void MixChannel(int index, float micSample)
        {
            float guitarSample = Clean(output[offset + index]) * guitarTrim;
            guitarPeak = Math.Max(guitarPeak, Math.Abs(guitarSample));
            micPeak = Math.Max(micPeak, Math.Abs(micSample));
            // Halving the sum keeps the mix within -1..1: guitar 0.8 and microphone 0.4 give 0.6.
            output[offset + index] = (guitarSample + micSample) * 0.5f;
        }
        for (int index = 0; index < read; index += 2)
        {
            // If the microphone returned fewer samples than the guitar, the missing ones count as
            // silence.
            float left = index < micRead ? Clean(micSamples[index]) : 0;
            float right = index + 1 < micRead ? Clean(micSamples[index + 1]) : 0;
            // One gate gain per stereo frame, driven by the louder channel, so both channels open
            // and close together.
            float stereoGain = micGain *
                gate.NextGain(Math.Max(Math.Abs(left), Math.Abs(right)), threshold);
            MixChannel(index, left * stereoGain);
            if (index + 1 < read) MixChannel(index + 1, right * stereoGain);
        }
        // Peak hold with decay: silent buffers after a peak of 1.0 show 0.85, then about 0.72.
        guitarLevel = Math.Max(guitarPeak, guitarLevel * 0.85f);
        micLevel = Math.Max(micPeak, micLevel * 0.85f);
        return read;
    }

    static float Clean(float sample) => float.IsFinite(sample)
        ? Math.Clamp(sample, -1f, 1f)
        : 0f;
}
