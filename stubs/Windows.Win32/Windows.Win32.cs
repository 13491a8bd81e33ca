// Stand-in for the Windows.Win32 bindings that the CsWin32 source generator emits, which no
// registry here serves. It keeps the generator's namespaces and type names and holds only the
// members QuariVik calls: user32 window and monitor calls, and the Media Foundation functions and
// interfaces behind CameraCapture. Interfaces keep their true vtable order; unused slots are
// placeholders that are never called.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// Declares Win32 handle and result wrappers, the user32 imports and the Media Foundation COM
    /// interfaces by hand, for window placement, capture exclusion and camera reading. Each
    /// exported Media Foundation function is bound privately and exposed through a wrapper that
    /// returns the native code as an HRESULT. The caller decides when to call ThrowOnFailure, which
    /// raises the exception that Marshal.ThrowExceptionForHR picks for a failing code and returns
    /// the value unchanged otherwise. Methods marked PreserveSig hand back their raw code instead
    /// of throwing.
    /// </summary>
    internal readonly struct HWND(nint value)
    {
        internal readonly nint Value = value;
        public static explicit operator HWND(nint value) => new(value);
    }

    internal readonly struct WPARAM(nuint value)
    {
        internal readonly nuint Value = value;
        public static explicit operator WPARAM(nuint value) => new(value);
    }

    internal readonly struct LPARAM(nint value)
    {
        internal readonly nint Value = value;
        public static explicit operator LPARAM(nint value) => new(value);
    }

    internal readonly struct HRESULT(int value)
    {
        internal readonly int Value = value;
        public static implicit operator HRESULT(int value) => new(value);
        internal HRESULT ThrowOnFailure()
        {
            Marshal.ThrowExceptionForHR(Value);
            return this;
        }
    }

    internal struct RECT
    {
        internal int left, top, right, bottom;
    }
}

namespace Windows.Win32.Graphics.Gdi
{
    internal readonly struct HMONITOR(nint value)
    {
        internal readonly nint Value = value;
    }

    internal enum MONITOR_FROM_FLAGS : uint { MONITOR_DEFAULTTONEAREST = 2 }

    internal struct MONITORINFO
    {
        internal uint cbSize;
        internal RECT rcMonitor;
        internal RECT rcWork;
        internal uint dwFlags;
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    internal enum WINDOW_DISPLAY_AFFINITY : uint { WDA_EXCLUDEFROMCAPTURE = 0x11 }

    [Flags]
    internal enum SET_WINDOW_POS_FLAGS : uint { SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10 }

    internal enum SYSTEM_METRICS_INDEX { SM_CXFRAME = 32, SM_CYFRAME = 33, SM_CXPADDEDBORDER = 92, SM_REMOTESESSION = 0x1000 }
}

namespace Windows.Win32.Media.MediaFoundation
{
    internal enum MF_SOURCE_READER
    {
        MF_SOURCE_READER_ALL_STREAMS = -2,
        MF_SOURCE_READER_FIRST_VIDEO_STREAM = -4
    }

    [Flags]
    internal enum MF_SOURCE_READER_FLAG
    {
        MF_SOURCE_READERF_ERROR = 0x1,
        MF_SOURCE_READERF_ENDOFSTREAM = 0x2,
        MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED = 0x20
    }

    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare();
        // Without PreserveSig a missing attribute (MF_E_ATTRIBUTENOTFOUND) throws COMException.
        void GetUINT32(in Guid key, out uint value);
        void GetUINT64(in Guid key, out ulong value);
        void GetDouble(); void GetGUID(); void GetStringLength(); void GetString();
        void GetAllocatedString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out uint length);
        void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem();
        void DeleteItem(); void DeleteAllItems();
        void SetUINT32(in Guid key, uint value);
        void SetUINT64();
        void SetDouble();
        void SetGUID(in Guid key, in Guid value);
        void SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        void SetBlob(); void SetUnknown(); void LockStore(); void UnlockStore(); void GetCount();
        void GetItemByIndex(); void CopyAllItems();
    }

    // A media type is also an IMFAttributes object; calls on those members reach it through that
    // interface.
    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType : IMFAttributes;

    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample
    {
        // IMFAttributes slots.
        void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32();
        void GetUINT64(); void GetDouble(); void GetGUID(); void GetStringLength(); void GetString();
        void GetAllocatedString(); void GetBlobSize(); void GetBlob(); void GetAllocatedBlob();
        void GetUnknown(); void SetItem(); void DeleteItem(); void DeleteAllItems(); void SetUINT32();
        void SetUINT64(); void SetDouble(); void SetGUID(); void SetString(); void SetBlob();
        void SetUnknown(); void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex();
        void CopyAllItems();
        // IMFSample slots.
        void GetSampleFlags(); void SetSampleFlags(); void GetSampleTime(); void SetSampleTime();
        void GetSampleDuration(); void SetSampleDuration(); void GetBufferCount(); void GetBufferByIndex();
        void ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal unsafe interface IMFMediaBuffer
    {
        void Lock(out byte* buffer, out uint maxLength, out uint currentLength);
        void Unlock();
    }

    [ComImport, Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaSource
    {
        // IMFMediaEventGenerator slots, then IMFMediaSource's own.
        void GetEvent(); void BeginGetEvent(); void EndGetEvent(); void QueueEvent();
        void GetCharacteristics(); void CreatePresentationDescriptor(); void Start(); void Stop(); void Pause();
        void Shutdown();
    }

    [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSourceReader
    {
        void GetStreamSelection();
        [PreserveSig]
        int SetStreamSelection(uint streamIndex, [MarshalAs(UnmanagedType.Bool)] bool selected);
        void GetNativeMediaType();
        void GetCurrentMediaType(uint streamIndex, out IMFMediaType mediaType);
        [PreserveSig]
        int SetCurrentMediaType(uint streamIndex, nint reserved, IMFMediaType mediaType);
        void SetCurrentPosition();
        [PreserveSig]
        int ReadSample(uint streamIndex, uint controlFlags, out uint actualStreamIndex, out uint streamFlags,
            out long timestamp, out IMFSample? sample);
    }

    internal static class IMFSourceReaderExtensions
    {
        internal static HRESULT SetCurrentMediaType(this IMFSourceReader reader, uint streamIndex, IMFMediaType mediaType)
            => reader.SetCurrentMediaType(streamIndex, 0, mediaType);
    }
}

namespace Windows.Win32
{
    internal static class PInvoke
    {
        internal static readonly Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
        internal static readonly Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
        internal static readonly Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
        internal static readonly Guid MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
        internal static readonly Guid MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
        internal static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        internal static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        internal static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
        internal static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        internal static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
        internal static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetWindowDisplayAffinity(HWND window, WINDOW_DISPLAY_AFFINITY affinity);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetWindowPos(HWND window, HWND insertAfter, int x, int y, int width, int height, SET_WINDOW_POS_FLAGS flags);

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern HMONITOR MonitorFromWindow(HWND window, MONITOR_FROM_FLAGS flags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetMonitorInfo(HMONITOR monitor, ref MONITORINFO info);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessageW", ExactSpelling = true)]
        internal static extern nint SendMessage(HWND window, uint message, WPARAM wParam, LPARAM lParam);

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern int GetSystemMetrics(SYSTEM_METRICS_INDEX index);

        [DllImport("user32.dll", ExactSpelling = true)]
        internal static extern int GetSystemMetricsForDpi(SYSTEM_METRICS_INDEX index, uint dpi);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFStartup(uint version, uint flags);

        internal static HRESULT MFStartup(uint version) => MFStartup(version, 0);

        [DllImport("mfplat.dll", EntryPoint = "MFShutdown", ExactSpelling = true)]
        private static extern int MFShutdownNative();

        internal static HRESULT MFShutdown() => MFShutdownNative();

        [DllImport("mfplat.dll", EntryPoint = "MFCreateAttributes", ExactSpelling = true)]
        private static extern int MFCreateAttributesNative(out IMFAttributes attributes, uint initialSize);

        internal static HRESULT MFCreateAttributes(out IMFAttributes attributes, uint initialSize)
            => MFCreateAttributesNative(out attributes, initialSize);

        [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType", ExactSpelling = true)]
        private static extern int MFCreateMediaTypeNative(out IMFMediaType mediaType);

        internal static HRESULT MFCreateMediaType(out IMFMediaType mediaType) => MFCreateMediaTypeNative(out mediaType);

        [DllImport("mf.dll", EntryPoint = "MFCreateDeviceSource", ExactSpelling = true)]
        private static extern int MFCreateDeviceSourceNative(IMFAttributes attributes, out IMFMediaSource source);

        internal static HRESULT MFCreateDeviceSource(IMFAttributes attributes, out IMFMediaSource source)
            => MFCreateDeviceSourceNative(attributes, out source);

        [DllImport("mf.dll", EntryPoint = "MFEnumDeviceSources", ExactSpelling = true)]
        private static extern int MFEnumDeviceSourcesNative(IMFAttributes attributes, out nint activates, out uint count);

        /// <summary>
        /// The activation objects come back as a CoTaskMem array of IMFActivate pointers, each
        /// with a reference the caller releases; the array itself is freed with FreeCoTaskMem.
        /// </summary>
        internal static HRESULT MFEnumDeviceSources(IMFAttributes attributes, out nint activates, out uint count)
            => MFEnumDeviceSourcesNative(attributes, out activates, out count);

        [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromMediaSource", ExactSpelling = true)]
        private static extern int MFCreateSourceReaderFromMediaSourceNative(IMFMediaSource source, IMFAttributes attributes, out IMFSourceReader reader);

        internal static HRESULT MFCreateSourceReaderFromMediaSource(IMFMediaSource source, IMFAttributes attributes, out IMFSourceReader reader)
            => MFCreateSourceReaderFromMediaSourceNative(source, attributes, out reader);
    }
}
