/*
 * Enumerates Media Foundation video capture devices and runs a blocking capture loop that asks the
 * source reader for RGB32 frames and passes them to a callback. Each public entry point starts
 * Media Foundation itself and shuts it down in a finally block, and every COM object it creates is
 * released through Release. TryRun returns false for the four listed busy or preempted camera
 * codes, returns true on cancellation, and throws for any other failure. The pixel array is reused
 * across frames and replaced only on a format change, so the callback sees the same array being
 * overwritten by each new frame.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;

namespace QuariVik.Desktop;

internal sealed record CameraDevice(string Name, string Id);

internal static class CameraCapture
{
  private const uint MediaFoundationVersion = 0x00020070;
  private const uint FirstVideoStream = unchecked((uint)MF_SOURCE_READER.MF_SOURCE_READER_FIRST_VIDEO_STREAM);
  private const uint AllStreams = unchecked((uint)MF_SOURCE_READER.MF_SOURCE_READER_ALL_STREAMS);
  private const uint StreamError = (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR;
  private const uint EndOfStream = (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM;
  private const uint MediaTypeChanged = (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED;
  private const int HardwareStreamingUnavailable = unchecked((int)0xC00D3704);
  private const int CameraPreempted = unchecked((int)0xC00D3EA3);
  private const int SharingViolation = unchecked((int)0x80070020);
  private const int DeviceBusy = unchecked((int)0x800700AA);

  /// <summary>
  /// Lists the video capture devices Media Foundation knows; Id is the symbolic link TryRun opens.
  /// </summary>
  internal static CameraDevice[] FindDevices()
  {
    PInvoke.MFStartup(MediaFoundationVersion).ThrowOnFailure();
    IMFAttributes? attributes = null;
    try
    {
      attributes = VideoAttributes();
      PInvoke.MFEnumDeviceSources(attributes, out var activates, out var count).ThrowOnFailure();
      try
      {
        // An enumeration with no devices yields an empty array.
        var devices = new CameraDevice[count];
        for (var index = 0; index < devices.Length; index++)
          devices[index] = ReadDevice(Marshal.ReadIntPtr(activates, index * IntPtr.Size));
        return devices;
      }
      finally
      {
        // Every activation object carries a reference from the enumeration, released here even
        // when reading one of them failed.
        for (var index = 0; index < count; index++) Marshal.Release(Marshal.ReadIntPtr(activates, index * IntPtr.Size));
        Marshal.FreeCoTaskMem(activates);
      }
    }
    finally
    {
      Release(attributes);
      PInvoke.MFShutdown();
    }
  }

  private static CameraDevice ReadDevice(nint activate)
  {
    // Only the managed wrapper is released here; the raw pointer's own reference is released by
    // the caller's finally block.
    var device = (IMFAttributes)Marshal.GetObjectForIUnknown(activate);
    try
    {
      device.GetAllocatedString(PInvoke.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME, out var name, out _);
      device.GetAllocatedString(PInvoke.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK, out var link, out _);
      return new CameraDevice(name, link);
    }
    finally
    {
      Release(device);
    }
  }

  internal static bool TryRun(CameraDevice device, Action<byte[], int, int> showFrame, CancellationToken cancellation)
  {
    // Cancellation before startup counts as a normal finish.
    if (cancellation.IsCancellationRequested) return true;

    PInvoke.MFStartup(MediaFoundationVersion).ThrowOnFailure();

    IMFAttributes? attributes = null;
    IMFMediaSource? source = null;
    IMFSourceReader? reader = null;
    IMFMediaType? mediaType = null;

    try
    {
      attributes = VideoAttributes();
      attributes.SetString(PInvoke.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK, device.Id);

      if (!CanUseCamera(PInvoke.MFCreateDeviceSource(attributes, out source))) return false;

      // Set before the reader is created so that the reader can convert the camera's native format
      // into the RGB32 type requested below.
      attributes.SetUINT32(PInvoke.MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING, 1);
      if (!CanUseCamera(PInvoke.MFCreateSourceReaderFromMediaSource(source, attributes, out reader))) return false;

      // Every stream is deselected first, leaving only the first video stream delivering samples.
      if (!CanUseCamera(reader.SetStreamSelection(AllStreams, false)) ||
          !CanUseCamera(reader.SetStreamSelection(FirstVideoStream, true))) return false;

      PInvoke.MFCreateMediaType(out mediaType).ThrowOnFailure();
      mediaType.SetGUID(PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
      mediaType.SetGUID(PInvoke.MF_MT_SUBTYPE, PInvoke.MFVideoFormat_RGB32);
      if (!CanUseCamera(reader.SetCurrentMediaType(FirstVideoStream, mediaType))) return false;

      return ReadFrames(reader, showFrame, cancellation);
    }
    finally
    {
      Release(mediaType);
      Release(reader);
      // The source is shut down before its wrapper is released, and MFShutdown runs last, after
      // every object has been released.
      source?.Shutdown();
      Release(source);
      Release(attributes);
      PInvoke.MFShutdown();
    }
  }

  private static IMFAttributes VideoAttributes()
  {
    PInvoke.MFCreateAttributes(out var attributes, 3).ThrowOnFailure();

    try
    {
      attributes.SetGUID(
        PInvoke.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE,
        PInvoke.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID);
      return attributes;
    }
    catch
    {
      Release(attributes);
      throw;
    }
  }

  private static bool ReadFrames(IMFSourceReader reader, Action<byte[], int, int> showFrame, CancellationToken cancellation)
  {
    var (width, height, stride) = ReadFormat(reader);
    // A four-byte-per-pixel buffer sized by the current format; 640x480 gives 1,228,800 bytes, and
    // overflow throws instead of wrapping.
    var pixels = new byte[checked(width * height * 4)];

    while (!cancellation.IsCancellationRequested)
    {
      var result = reader.ReadSample(FirstVideoStream, 0, out _, out var flags, out _, out var sample);
      try
      {
        // ReadSample blocks, so cancellation is checked again after it returns; the sample is
        // still released by the finally block.
        if (cancellation.IsCancellationRequested) return true;
        if (!CanUseCamera(result)) return false;

        // A stream error or end of stream throws, unlike the busy codes, which end the run with
        // false.
        if ((flags & (StreamError | EndOfStream)) != 0)
          throw new InvalidOperationException("The camera stopped sending video.");

        if ((flags & MediaTypeChanged) != 0)
        {
          (width, height, stride) = ReadFormat(reader);
          pixels = new byte[checked(width * height * 4)];
        }

        // A call can return without a sample; such calls copy nothing.
        if (sample is not null)
        {
          CopyFrame(sample, pixels, width, height, stride);
          showFrame(pixels, width, height);
        }
      }
      finally
      {
        Release(sample);
      }
    }
    return true;
  }

  private static bool CanUseCamera(Windows.Win32.Foundation.HRESULT result)
  {
    // These four codes mean the camera cannot be used now and return false; any other failure
    // throws, and success returns true.
    if (result.Value is HardwareStreamingUnavailable or CameraPreempted or SharingViolation or DeviceBusy) return false;

    result.ThrowOnFailure();
    return true;
  }

  private static (int Width, int Height, int Stride) ReadFormat(IMFSourceReader reader)
  {
    reader.GetCurrentMediaType(FirstVideoStream, out var mediaType);
    try
    {
      mediaType.GetUINT64(PInvoke.MF_MT_FRAME_SIZE, out var size);
      // The frame size packs width into the high 32 bits and height into the low 32 bits, so
      // 1280x720 arrives as (1280 << 32) | 720.
      var width = checked((int)(size >> 32));
      var height = checked((int)(size & 0xffffffff));
      var stride = checked(width * 4);

      try
      {
        mediaType.GetUINT32(PInvoke.MF_MT_DEFAULT_STRIDE, out var rawStride);
        stride = unchecked((int)rawStride);
      }
      catch (COMException exception) when (exception.HResult == unchecked((int)0xC00D36E6))
      {
      }

      // A negative stride is allowed and marks bottom-up rows, but its magnitude must cover a full
      // row of pixels.
      if (width <= 0 || height <= 0 || Math.Abs(stride) < width * 4)
        throw new InvalidOperationException("The camera returned an invalid video format.");

      return (width, height, stride);
    }
    finally
    {
      Release(mediaType);
    }
  }

  private static unsafe void CopyFrame(IMFSample sample, byte[] pixels, int width, int height, int pitch)
  {
    sample.ConvertToContiguousBuffer(out var buffer);
    try
    {
      buffer.Lock(out var data, out _, out var bufferLength);
      try
      {
        var rowBytes = width * 4;
        var absolutePitch = Math.Abs(pitch);
        // The last row starts at (height - 1) * pitch and needs rowBytes more; 640x480 with a
        // pitch of 2560 needs 1,228,800 bytes.
        var requiredLength = (long)(height - 1) * absolutePitch + rowBytes;
        if (requiredLength > bufferLength)
          throw new InvalidOperationException("The camera returned an incomplete video frame.");

        for (var row = 0; row < height; row++)
        {
          // With a negative pitch the rows are read from the bottom, so the output is always
          // top-down.
          var sourceRow = pitch < 0 ? height - 1 - row : row;
          var source = new ReadOnlySpan<byte>(data + (long)sourceRow * absolutePitch, rowBytes);
          source.CopyTo(pixels.AsSpan(row * rowBytes, rowBytes));
        }
      }
      finally
      {
        buffer.Unlock();
      }
    }
    finally
    {
      Release(buffer);
    }
  }

  private static void Release(object? instance)
  {
    // Null is skipped, so finally blocks can pass objects that were never created.
    if (instance is not null) Marshal.ReleaseComObject(instance);
  }
}
