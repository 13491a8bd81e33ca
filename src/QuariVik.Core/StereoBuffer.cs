/*
 * Ring buffer of interleaved stereo floats shared by a writer and a reader under one lock. On
 * overflow it overwrites the oldest frames and counts them as dropped. On underrun it pads reads
 * with silence and counts the missing frames.
 */
namespace QuariVik.Core;

public sealed class StereoBuffer
{
    private readonly float[] data; private readonly object gate;
    /// <summary>
    /// head and count are measured in floats, not frames, so Stats halves count.
    /// </summary>
    private int head, count; private long dropped, missing;
    public StereoBuffer(int capacityFrames) { data = new float[checked(Math.Max(1, capacityFrames) * 2)]; gate = new object(); }
    public int CapacityFrames => data.Length / 2;
    public (int frames, long dropped, long missing) Stats { get { lock (gate) return (count / 2, dropped, missing); } }

    public void Write(ReadOnlySpan<float> samples)
    {
        if ((samples.Length & 1) != 0) throw new ArgumentException("Stereo frames required");
        lock (gate)
        {
            // A write longer than the whole buffer keeps only the newest data.Length samples.
            if (samples.Length > data.Length)
            {
                dropped += (samples.Length - data.Length) / 2;
                samples = samples[^data.Length..];
            }
            // Example: with an 8-float capacity holding 6 floats, writing 4 gives overwrite 2,
            // moves head by 2 and counts one dropped frame.
            int overwrite = Math.Max(0, count + samples.Length - data.Length);
            head = (head + overwrite) % data.Length;
            count -= overwrite;
            dropped += overwrite / 2;
            int writePosition = (head + count) % data.Length;
            int firstPart = Math.Min(samples.Length, data.Length - writePosition);
            samples[..firstPart].CopyTo(data.AsSpan(writePosition));
            samples[firstPart..].CopyTo(data);
            count += samples.Length;
        }
    }

    public void Read(Span<float> destination)
    {
        if ((destination.Length & 1) != 0) throw new ArgumentException("Stereo frames required");
        lock (gate)
        {
            int readable = Math.Min(count, destination.Length);
            int firstPart = Math.Min(readable, data.Length - head);
            data.AsSpan(head, firstPart).CopyTo(destination);
            data.AsSpan(0, readable - firstPart).CopyTo(destination[firstPart..]);
            // Frames that are not available are zero-filled and added to missing.
            destination[readable..].Clear();
            head = (head + readable) % data.Length;
            count -= readable;
            missing += (destination.Length - readable) / 2;
        }
    }
}
