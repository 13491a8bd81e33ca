/*
 * Limits stereo peaks one frame at a time: gain drops at once so the louder channel stays at
 * Ceiling, then recovers toward 1 with an 80 ms time constant.
 */
namespace QuariVik.Core;

public sealed class OutputLimiter
{
    public const float Ceiling = 0.8912509f; // -1 dBFS
    private readonly float releaseFactor;
    private float gain = 1;

    public OutputLimiter(int sampleRate) => releaseFactor = MathF.Exp(-1f / (sampleRate * 0.08f));

    public bool Process(ref float left, ref float right)
    {
        float peak = Math.Max(Math.Abs(left), Math.Abs(right));
        float target = peak > Ceiling ? Ceiling / peak : 1;
        gain = Math.Min(target, 1 - ((1 - gain) * releaseFactor));
        left *= gain;
        right *= gain;
        // Returns true only when this frame went over Ceiling.
        return target < 1;
    }

    public void Reset() => gain = 1;
}
