/*
 * Generates a 48 kHz stereo test tone from a running frame counter, sounding only one channel at a
 * time. The counter persists across Read calls, so the tone continues without restarting.
 */
using NAudio.Wave;

namespace QuariVik.Desktop;

// Plays a 440 Hz left tone and a 660 Hz right tone, switching sides every three seconds.
internal sealed class StereoTone : ISampleProvider {
    private long frame;
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public int Read(float[] output, int offset, int count) {
        var read = 0;
        while (read < count) {
            var seconds = frame / 48000.0;
            var left = ((int)(seconds / 3) & 1) == 0;
            // Each three-second side ramps in and out over 1/40 second. For example, 0.01 s after
            // a switch the fade is 0.4, and it reaches 1 at 0.025 s.
            var fade = (float)Math.Min(1, Math.Min(seconds % 3, 3 - (seconds % 3)) * 40);
            output[offset + read] = left ? 0.12f * fade * (float)Math.Sin(2764.601535159018 * seconds) : 0;
            output[offset + read + 1] = !left ? 0.12f * fade * (float)Math.Sin(4146.9023027385265 * seconds) : 0;
            read += 2;
            frame++;
        }
        return count;
    }
}
