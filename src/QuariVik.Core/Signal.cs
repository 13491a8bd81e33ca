/*
 * Provides per-sample gain with clip detection, a microphone noise gate with hold and ramps, and a
 * two-tone cue mixed over stereo audio every 15 seconds.
 */
namespace QuariVik.Core;

public static class Signal
{
    public static float ApplyGain(float sample, float gain, out bool clipped)
    {
        float scaled = float.IsFinite(sample) ? sample * gain : 0;
        // Clipping is judged on the value before clamping. Non-finite input becomes 0 and never
        // counts as clipped.
        clipped = scaled is > 1 or < -1;
        return Math.Clamp(scaled, -1, 1);
    }
}

public sealed class MicrophoneGate
{
    private readonly int holdFrames;
    private readonly float attackStep, releaseStep;
    private int hold;
    private float level;
    private bool open;

    /// <summary>
    /// At 48000 Hz, hold is 5760 frames (120 ms), attack ramps from 0 to 1 over 144 calls, and
    /// release ramps from 1 to 0 over 4800 calls.
    /// </summary>
    public MicrophoneGate(int sampleRate)
    {
        holdFrames = sampleRate * 120 / 1000;
        attackStep = 1f / Math.Max(1, sampleRate * 3 / 1000);
        releaseStep = 1f / Math.Max(1, sampleRate * 100 / 1000);
    }

    public float NextGain(float peak, float threshold)
    {
        if (threshold <= 0) { open = false; hold = 0; level = 0; return 1; }
        // Hysteresis: once open, the gate stays triggered down to 0.631 of the threshold. Below
        // that it holds for holdFrames calls, then closes and ramps down. A threshold at or below
        // 0 bypasses the gate and resets it.
        if (peak >= threshold * (open ? 0.631f : 1)) { open = true; hold = holdFrames; }
        else if (hold > 0) hold--;
        else open = false;
        level = open ? Math.Min(1, level + attackStep) : Math.Max(0, level - releaseStep);
        return level;
    }
}

public sealed class DemoAudioCue
{
    private readonly int intervalFrames, fadeFrames;
    private readonly float[] cue;
    private int position;

    public DemoAudioCue(int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        intervalFrames = checked(sampleRate * 15);
        fadeFrames = Math.Max(1, sampleRate / 100);
        int note = Math.Max(1, sampleRate * 3 / 20);
        int gap = Math.Max(1, sampleRate / 25);
        cue = new float[(note * 2) + gap];
        WriteNote(cue.AsSpan(0, note), sampleRate, 660);
        WriteNote(cue.AsSpan(note + gap), sampleRate, 495);
        // Starting at -intervalFrames makes the first cue begin after 15 s. The uint cast in Apply
        // skips negative positions.
        position = -intervalFrames;
    }

    public void Apply(Span<float> stereoSamples)
    {
        for (int i = 0; i + 1 < stereoSamples.Length; i += 2)
        {
            if ((uint)position < (uint)cue.Length)
            {
                // Ducks the input by up to 75% while the cue plays, ramping over fadeFrames at
                // each end. The mixed result is not clamped.
                float envelope = Math.Min(1, (float)Math.Min(position, cue.Length - 1 - position) / fadeFrames);
                float dryGain = 1 - 0.75f * envelope;
                float tone = cue[position];
                stereoSamples[i] = Mix(stereoSamples[i], dryGain, tone);
                stereoSamples[i + 1] = Mix(stereoSamples[i + 1], dryGain, tone);
            }
            if (++position == intervalFrames) position = 0;
        }
    }

    private void WriteNote(Span<float> note, int sampleRate, int frequency)
    {
        for (int i = 0; i < note.Length; i++)
        {
            float envelope = Math.Min(1, (float)Math.Min(i, note.Length - 1 - i) / fadeFrames);
            note[i] = 0.14f * envelope * (float)Math.Sin(2 * Math.PI * frequency * i / sampleRate);
        }
    }

    private static float Mix(float sample, float dryGain, float tone) =>
        (float.IsFinite(sample) ? sample * dryGain : 0) + tone;
}
