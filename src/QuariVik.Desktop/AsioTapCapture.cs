/*
 * Reads stereo float audio that another process publishes into a named shared-memory ring of 32
 * slots, copying each completed block into a StereoBuffer. FindHosts lists processes whose tap
 * mapping opens and validates, Open attaches to one, and Start launches a background thread that
 * polls Drain until Dispose. The header holds the latest published block number, a generation
 * stamp and the first block number. A change of generation, block size or rate ends the feed with
 * an error rather than mixing formats.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using QuariVik.Core;

namespace QuariVik.Desktop;

internal sealed record AsioTapHost(int ProcessId, string Name)
{
    public override string ToString() => Name;
}

internal sealed class AsioTapCapture : IDisposable
{
    private const int Protocol = 2;
    private const int SlotCount = 32;
    private const int MaxFrames = 2048;
    private const int HeaderSize = 24;
    private const int SlotHeaderSize = 24;
    /// <summary>
    /// Each slot is a 24-byte header plus interleaved stereo floats: 24 + 2048 × 2 × 4 = 16408
    /// bytes.
    /// </summary>
    private const int SlotSize = SlotHeaderSize + MaxFrames * 2 * sizeof(float);
    private const long PublishedOffset = 0;
    private const long GenerationOffset = 8;
    private const long FirstBlockOffset = 16;
    private static string MappingName(int processId) => $@"Local\QuariVik.AsioTap.v{Protocol}.{processId}";

    private readonly MemoryMappedViewAccessor view;
    private readonly long generation;
    private readonly int blockFrames;
    private readonly float[] samples = new float[MaxFrames * 2];
    private long nextBlock;
    private long droppedFrames;
    private volatile bool stopping;
    private Thread? worker;

    internal static AsioTapHost[] FindHosts()
    {
        var hosts = new List<AsioTapHost>();
        var processes = Process.GetProcesses();
        try
        {
            foreach (var process in processes)
            {
                // A quick existence check with a raw handle; the full Open that follows confirms
                // the host is actually publishing audio.
                using var mapping = OpenFileMapping(0x0004, false, MappingName(process.Id));
                if (mapping.IsInvalid) continue;
                try
                {
                    using var tap = Open(process.Id);
                    hosts.Add(new(process.Id, process.ProcessName));
                }
                catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // A stale or incompatible mapping should not prevent choosing a healthy app.
                }
            }
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
        // Sorted by name, with the process id separating several instances of the same app.
        return [.. hosts.OrderBy(host => host.Name, StringComparer.OrdinalIgnoreCase).ThenBy(host => host.ProcessId)];
    }

    internal static AsioTapCapture Open(int processId)
    {
        MemoryMappedFile file;
        try
        {
            file = MemoryMappedFile.OpenExisting(MappingName(processId), MemoryMappedFileRights.Read);
        }
        catch (FileNotFoundException)
        {
            throw new InvalidOperationException("The selected app has no active ASIO tap. Select QuariVik ASIO Tap in its audio settings.");
        }
        using (file)
        {
            // The view spans the header and all 32 slots; if the constructor rejects the tap, the
            // view is disposed before the exception propagates.
            var view = file.CreateViewAccessor(0, HeaderSize + SlotCount * SlotSize, MemoryMappedFileAccess.Read);
            try { return new AsioTapCapture(view); }
            catch { view.Dispose(); throw; }
        }
    }

    private AsioTapCapture(MemoryMappedViewAccessor view)
    {
        this.view = view;
        generation = view.ReadInt64(GenerationOffset);
        var firstBlock = view.ReadInt64(FirstBlockOffset);
        var published = view.ReadInt64(PublishedOffset);
        // Attaching requires an odd generation, a published block at or after the first block that
        // reads back complete with nonzero frames, and an unchanged generation after that read.
        if ((generation & 1) == 0 || firstBlock < 1 || published < firstBlock ||
            !TryRead(published, out var frames, out var rate) || frames == 0 || view.ReadInt64(GenerationOffset) != generation)
            throw new InvalidOperationException("The ASIO host is not sending audio yet. Check its audio engine and output channels.");
        if (rate is < 8_000 or > 384_000 || rate != Math.Truncate(rate))
            throw new InvalidOperationException("The ASIO tap reported an unsupported sample rate.");
        SampleRate = (int)rate;
        blockFrames = frames;

        // Attach within the shared live window, then retain a little backlog.
        // A busy UI callback is covered by this window;
        // a genuinely blocked engine still becomes a visible stopped feed.
        var liveWindow = Math.Clamp(SampleRate / 25 / blockFrames, 1, SlotCount);
        // With 48000 Hz and 256-frame blocks the live window is 48000 / 25 / 256 = 7 blocks, so
        // reading starts at published − 6 unless that is before the first block.
        nextBlock = Math.Max(firstBlock, published - liveWindow + 1);
        // Sized at SampleRate / 5, e.g. 9600 for 48000 Hz.
        Buffer = new StereoBuffer(SampleRate / 5);
        // Copies the backlog at once, so Buffer already holds audio when Open returns.
        Drain();
    }

    public int SampleRate { get; }
    public StereoBuffer Buffer { get; }
    public long DroppedFrames => Interlocked.Read(ref droppedFrames);

    public void Start(Action<string> faulted)
    {
        worker = new Thread(() =>
        {
            var stalled = Stopwatch.StartNew();
            try
            {
                while (!stopping)
                {
                    // Any new block resets the stall clock; 1.5 s with none ends the feed through
                    // the faulted callback, which is suppressed once Dispose has begun.
                    if (Drain()) stalled.Restart();
                    else if (stalled.ElapsedMilliseconds >= 1_500)
                        throw new InvalidOperationException("The selected app stopped sending audio through the ASIO tap.");
                    Thread.Sleep(3);
                }
            }
            catch (Exception exception) { if (!stopping) faulted(exception.Message); }
        }) { IsBackground = true, Name = "QuariVik ASIO tap reader" };
        worker.Start();
    }

    private bool Drain()
    {
        if (view.ReadInt64(GenerationOffset) != generation)
            throw new InvalidOperationException("The ASIO tap was restarted. Start the feed again.");
        var published = view.ReadInt64(PublishedOffset);
        // Only the last 32 published blocks remain in the ring; older slots may already be
        // overwritten. If published is 100 and nextBlock is 60, reading jumps to 69 and (69 − 60)
        // × blockFrames frames are counted as dropped.
        var oldestSafeBlock = published - SlotCount + 1;
        if (nextBlock < oldestSafeBlock)
        {
            Interlocked.Add(ref droppedFrames, (oldestSafeBlock - nextBlock) * blockFrames);
            nextBlock = oldestSafeBlock;
        }
        var drained = false;
        // Stops at the first slot that is not yet completed, leaving nextBlock there for the next
        // poll.
        while (nextBlock <= published && TryRead(nextBlock, out var frames, out var rate))
        {
            if (view.ReadInt64(GenerationOffset) != generation || frames != blockFrames || rate != SampleRate)
                throw new InvalidOperationException("The ASIO tap format changed. Start the feed again.");
            Buffer.Write(samples.AsSpan(0, frames * 2));
            nextBlock++;
            drained = true;
        }
        return drained;
    }

    private bool TryRead(long block, out int frames, out double rate)
    {
        frames = 0; rate = 0;
        // Blocks are numbered from 1, so block 1 and block 33 share the first slot.
        var slot = HeaderSize + (block - 1) % SlotCount * SlotSize;
        var completedBlock = block * 2;
        // A slot holds the block only when its first long equals twice the block number; this is
        // checked before and after copying, with barriers around the copy, so a slot rewritten
        // mid-read is rejected.
        if (view.ReadInt64(slot) != completedBlock) return false;
        Thread.MemoryBarrier();
        if (view.ReadInt32(slot + 8) != Protocol) return false;
        frames = view.ReadInt32(slot + 12);
        // The unsigned cast also rejects negative frame counts.
        if ((uint)frames > MaxFrames) return false;
        rate = view.ReadDouble(slot + 16);
        view.ReadArray(slot + SlotHeaderSize, samples, 0, frames * 2);
        Thread.MemoryBarrier();
        return view.ReadInt64(slot) == completedBlock;
    }

    public void Dispose()
    {
        // The worker sees this flag within one 3 ms poll; joining before disposing the view keeps
        // the thread from reading a disposed view.
        stopping = true;
        if (worker?.IsAlive == true) worker.Join();
        view.Dispose();
    }

    [DllImport("kernel32.dll", EntryPoint = "OpenFileMappingW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle OpenFileMapping(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, string name);
}
