/*
 * Wraps a file reader so its output never ends. When a read returns nothing, the reader rewinds
 * and continues, and Read always reports count samples.
 */
using NAudio.Wave;

namespace QuariVik.Desktop;

// Loops an audio file endlessly, padding with silence when nothing can be read.
internal sealed class RepeatingFile(AudioFileReader reader) : ISampleProvider {
    public WaveFormat WaveFormat => reader.WaveFormat;
    public int Read(float[] output, int offset, int count) {
        var total = 0;
        while (total < count) {
            var read = reader.Read(output, offset + total, count - total);
            if (read == 0) {
                // If nothing was read at position 0, or the file is empty, rewinding cannot help.
                // The rest of the buffer is filled with silence instead of looping forever.
                if (reader.Position == 0 || reader.Length == 0) {
                    break;
                }
                reader.Position = 0;
            } else {
                total += read;
            }
        }
        Array.Clear(output, offset + total, count - total);
        return count;
    }
}
