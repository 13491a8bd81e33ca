/*
 * Wraps a 48 kHz stereo sample provider with the RNNoise denoiser from rnnoise.dll. Read averages
 * each stereo frame into a 480-sample mono frame scaled to 16-bit range. In its place it writes
 * the denoised sample at the same position of the previous frame, copied to both channels. When
 * the input frame fills, one native call processes it, so output trails input by 480 frames (10
 * ms). The native state lives in a SafeHandle and is freed by Dispose.
 */
using NAudio.Wave;

namespace QuariVik.Desktop;

sealed class MicrophoneNoiseSuppression : ISampleProvider, IDisposable
{
    const int FrameSize = 480;
    const float PcmScale = 32768f;
    readonly ISampleProvider microphone;
    readonly DenoiserHandle state;
    readonly float[] inputFrame = new float[FrameSize];
    readonly float[] outputFrame = new float[FrameSize];
    /// <summary>
    /// Position within the current frame; it persists across Read calls, so a frame may span
    /// several buffers.
    /// </summary>
    int frameIndex;

    internal MicrophoneNoiseSuppression(ISampleProvider microphone)
    {
        if (microphone.WaveFormat.SampleRate != 48000 || microphone.WaveFormat.Channels != 2)
            throw new ArgumentException("Noise suppression requires 48 kHz stereo input.", nameof(microphone));
        this.microphone = microphone;
        // A zero model pointer asks RNNoise for its built-in model; a null handle counts as
        // invalid.
        state = Native.Create(IntPtr.Zero);
        if (state.IsInvalid)
        {
            state.Dispose();
            throw new InvalidOperationException("Could not start microphone noise suppression.");
        }
    }

    public WaveFormat WaveFormat => microphone.WaveFormat;

    /// <summary>
    /// Returns whether the bundled denoiser library can be loaded.
    /// </summary>
    internal static bool IsAvailable()
    {
        // A library that cannot load, or lacks the entry point, reports unavailable, as does a
        // frame size other than 480.
        try { return Native.GetFrameSize() == FrameSize; }
        catch (DllNotFoundException) { return false; }
        catch (BadImageFormatException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public int Read(float[] samples, int offset, int count)
    {
        int read = microphone.Read(samples, offset, count);
        for (int index = offset; index < offset + read; index += 2)
        {
            float left = Clean(samples[index]);
            // An odd count leaves a final lone sample, which is used for both channels.
            float right = index + 1 < offset + read ? Clean(samples[index + 1]) : left;
            // RNNoise is a mono model, so both channels are averaged into one.
            inputFrame[frameIndex] = (left + right) * (PcmScale / 2f);
            // outputFrame holds zeros until the first frame is processed, so the first 480 frames
            // come out silent.
            float cleaned = outputFrame[frameIndex] / PcmScale;
            samples[index] = cleaned;
            if (index + 1 < offset + read)
                samples[index + 1] = cleaned;
            if (++frameIndex == FrameSize)
            {
                ProcessFrame();
                frameIndex = 0;
            }
        }
        return read;
    }

    unsafe void ProcessFrame()
    {
        // Both arrays are pinned for the native call so the garbage collector cannot move them
        // meanwhile.
        fixed (float* inputPointer = inputFrame, outputPointer = outputFrame)
            Native.ProcessFrame(state, outputPointer, inputPointer);
    }

    static float Clean(float sample) => float.IsFinite(sample)
        ? Math.Clamp(sample, -1f, 1f)
        : 0f;

    public void Dispose() => state.Dispose();

    /// <summary>
    /// A zero or -1 pointer from rnnoise_create makes the handle invalid; ReleaseHandle frees valid
    /// state once through rnnoise_destroy.
    /// </summary>
    sealed class DenoiserHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        public DenoiserHandle() : base(ownsHandle: true) { }
        protected override bool ReleaseHandle()
        {
            Native.Destroy(handle);
            return true;
        }
    }

    static class Native
    {
        const string Library = "rnnoise.dll";

        /// <summary>
        /// Each import is looked up only in the directory of this assembly.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "rnnoise_get_frame_size",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
            System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory)]
        internal static extern int GetFrameSize();

        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "rnnoise_create",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
            System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory)]
        internal static extern DenoiserHandle Create(IntPtr model);

        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "rnnoise_process_frame",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
            System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory)]
        internal static extern unsafe float ProcessFrame(DenoiserHandle state,
            float* output, float* input);

        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "rnnoise_destroy",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
            System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory)]
        internal static extern void Destroy(IntPtr state);
    }
}
