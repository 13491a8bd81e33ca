/*
 * Sits between the mix and WASAPI, rewriting each block in place and recording what it wrote. Read
 * can fold stereo to the average of both channels, then applies the demo cue, gain, the limiter
 * and a final clip. It then updates peaks, hold flags and a 128-point waveform under a lock.
 * Snapshot reads them under the same lock, so a reader on another thread sees whole updates.
 */
using QuariVik.Core;
using NAudio.Wave;

namespace QuariVik.Desktop;

// Meters and guards exactly what WASAPI receives.
internal sealed class MeterProvider(
    ISampleProvider source,
    Func<(float Gain, bool Center, bool Limit)> outputSettings,
    DemoAudioCue? demoCue) : ISampleProvider {
    public WaveFormat WaveFormat => source.WaveFormat;
    private readonly object gate = new();
    private readonly float[] wave = new float[128];
    private float left;
    private float right;
    private long clipped;
    private readonly OutputLimiter limiter = new(source.WaveFormat.SampleRate);
    private int limitHold;
    private int clipHold;
    public int Read(float[] output, int offset, int count) {
        var read = source.Read(output, offset, count);
        // The settings are read once per block, so any change takes effect from the next block.
        var (gain, center, enabled) = outputSettings();
        if (center) {
            for (var index = offset; index + 1 < offset + read; index += 2) {
                var leftSample = float.IsFinite(output[index]) ? output[index] : 0;
                var rightSample = float.IsFinite(output[index + 1]) ? output[index + 1] : 0;
                var centered = (leftSample + rightSample) / 2;
                output[index] = output[index + 1] = centered;
            }
        }
        if (gain > 0) {
            demoCue?.Apply(output.AsSpan(offset, read));
        }
        // Resetting while the limiter is bypassed or the output is silent means it starts from a
        // fresh state when processing resumes.
        if (!enabled || gain == 0) {
            limiter.Reset();
        }
        var measuredLeft = 0f;
        var measuredRight = 0f;
        long clippedThisBlock = 0;
        var limitedThisBlock = false;
        for (var index = 0; index + 1 < read; index += 2) {
            var scaledLeft = Scale(output[offset + index], gain);
            var scaledRight = Scale(output[offset + index + 1], gain);
            if (enabled && gain > 0) {
                limitedThisBlock |= limiter.Process(ref scaledLeft, ref scaledRight);
            }
            // Signal.ApplyGain with unit gain is the last stage, and each sample it reports as
            // changed adds one to the clip count.
            scaledLeft = Signal.ApplyGain(scaledLeft, 1, out var changedLeft);
            scaledRight = Signal.ApplyGain(scaledRight, 1, out var changedRight);
            if (changedLeft) {
                clippedThisBlock++;
            }
            if (changedRight) {
                clippedThisBlock++;
            }
            output[offset + index] = scaledLeft;
            output[offset + index + 1] = scaledRight;
            measuredLeft = Math.Max(measuredLeft, Math.Abs(scaledLeft));
            measuredRight = Math.Max(measuredRight, Math.Abs(scaledRight));
        }
        lock (gate) {
            // Peaks fall by a quarter per block unless the new block is louder. For example, 0.8
            // followed by a block peaking at 0.2 gives 0.6. Zero gain drops both peaks to 0.
            left = gain == 0 ? 0 : Math.Max(measuredLeft, left * 0.75f);
            right = gain == 0 ? 0 : Math.Max(measuredRight, right * 0.75f);
            clipped += clippedThisBlock;
            // The hold flags last half a second. At 48000 Hz, a limited or clipped block sets
            // 24000 frames, and each later clean block subtracts its own frame count, read / 2.
            var holdFrames = WaveFormat.SampleRate / 2;
            limitHold = !enabled || gain == 0 ? 0 : limitedThisBlock ? holdFrames : Math.Max(0, limitHold - read / 2);
            clipHold = gain == 0 ? 0 : clippedThisBlock == 0 ? Math.Max(0, clipHold - read / 2) : holdFrames;
            for (var index = 0; index < wave.Length; index++) {
                // Spreads 128 points evenly over the block's frames, taking the left sample of
                // each. With read 960, point 64 maps to frame 240, which is sample 480. When read
                // is 0, every point becomes 0.
                var sourceFrame = (int)((long)index * (read / 2) / wave.Length) * 2;
                wave[index] = sourceFrame < read ? output[offset + sourceFrame] : 0;
            }
        }
        return read;
    }
    private static float Scale(float sample, float gain) => float.IsFinite(sample) ? sample * gain : 0;
    public (float Left, float Right, float[] Wave, long Clipped, bool Limiting, bool Clipping) Snapshot() {
        lock (gate) {
            // The waveform is cloned so that the caller's array is not changed by the next Read.
            return (left, right, (float[])wave.Clone(), clipped, limitHold > 0, clipHold > 0);
        }
    }
}
