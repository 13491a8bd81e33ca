/*
 * Names an audio endpoint by id, shown through VirtualCable.DisplayName.
 */
using NAudio.CoreAudioApi;

namespace QuariVik.Desktop;

public record AudioDevice(string Id, string Name, string? AdapterName = null)
{
    public override string ToString() => VirtualCable.DisplayName(this);
}
