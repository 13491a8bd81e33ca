/*
 * Renames an audio endpoint's description through a COM policy object, writing the new name as a
 * string property onto the endpoint with the device's id.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace QuariVik.Desktop;

internal static class AudioEndpointNames
{
    // IPolicyConfigVista renames the persistent DeviceDesc shown by Windows Sound lists.
    private static readonly Guid PolicyClient = new("870af99c-171d-4f9e-af0d-e63df40c2bc9");

    /// <summary>
    /// Mirrors a PROPVARIANT that carries only a string: the type tag at offset 0 and the string
    /// pointer at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct StringPropVariant
    {
        [FieldOffset(0)]
        internal ushort Type;
        [FieldOffset(8)]
        internal nint Text;
    }

    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioEndpointPolicy
    {
        /// <summary>
        /// These methods are declared only to keep SetPropertyValue at its slot in the interface's
        /// method table; none of them is called.
        /// </summary>
        void GetMixFormat();
        void GetDeviceFormat();
        void ResetDeviceFormat();
        void SetDeviceFormat();
        void GetProcessingPeriod();
        void SetProcessingPeriod();
        void GetShareMode();
        void SetShareMode();
        void GetPropertyValue();
        [PreserveSig]
        int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string endpointId,
            [MarshalAs(UnmanagedType.Bool)] bool effectsStore, in PropertyKey key, in StringPropVariant value);
    }

    internal static void Rename(AudioDevice endpoint, string name)
    {
        var policy = (IAudioEndpointPolicy)Activator.CreateInstance(Type.GetTypeFromCLSID(PolicyClient, true)!)!;
        // The COM object is released even when setting the name fails.
        try { SetName(policy, endpoint.Id, PropertyKeys.PKEY_Device_DeviceDesc, name); }
        finally { Marshal.ReleaseComObject(policy); }
    }

    private static void SetName(IAudioEndpointPolicy policy, string endpointId, PropertyKey key, string name)
    {
        var value = new StringPropVariant { Type = (ushort)VarEnum.VT_LPWSTR, Text = Marshal.StringToCoTaskMemUni(name) };
        // A failing HRESULT becomes an exception, and the unmanaged copy of the name is freed
        // whether or not the call succeeded.
        try { Marshal.ThrowExceptionForHR(policy.SetPropertyValue(endpointId, false, key, value)); }
        finally { Marshal.FreeCoTaskMem(value.Text); }
    }
}
