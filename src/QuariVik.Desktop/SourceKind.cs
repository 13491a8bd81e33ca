namespace QuariVik.Desktop;

/// <summary>
/// Where the guitar feed comes from; the names are stored in settings.json.
/// </summary>
internal enum SourceKind { RecordingDevice, AsioTap, HardwareLoopback, TestTone }
