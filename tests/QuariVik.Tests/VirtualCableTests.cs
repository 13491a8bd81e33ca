/*
 * Checks how the virtual cable's playback and recording ends are recognised, under both their
 * stock and renamed device names. A device counts only when its adapter name also matches. It also
 * checks how AudioDevice shows its name and the order BroadcastOutput.Preferred uses to choose an
 * output.
 */
using QuariVik.Desktop;
using Xunit;

namespace QuariVik.Tests;

public class VirtualCableTests
{
    /// <summary>
    /// The adapter name that every cable end must carry.
    /// </summary>
    private const string Cable = "VB-Audio Virtual Cable";
    private static readonly AudioDevice StockPlayback = new("out-1", "CABLE Input", Cable);
    private static readonly AudioDevice RenamedPlayback = new("out-2", "QuariVik VC Input", Cable);
    private static readonly AudioDevice StockRecording = new("in-1", "CABLE Output", Cable);
    private static readonly AudioDevice RenamedRecording = new("in-2", "QuariVik Mic Mix", Cable);
    private static readonly AudioDevice Speakers = new("out-3", "Speakers", "Realtek(R) Audio");

    [Fact]
    public void EachEndIsFoundUnderItsStockAndItsQuariVikName()
    {
        Assert.True(VirtualCable.IsPlayback(StockPlayback));
        Assert.True(VirtualCable.IsPlayback(RenamedPlayback));
        Assert.True(VirtualCable.IsRecording(StockRecording));
        Assert.True(VirtualCable.IsRecording(RenamedRecording));
        Assert.False(VirtualCable.IsPlayback(StockRecording));
        Assert.False(VirtualCable.IsRecording(RenamedPlayback));
        // The same names on another adapter are not the cable.
        Assert.False(VirtualCable.IsPlayback(StockPlayback with { AdapterName = "Other Cable" }));
        Assert.False(VirtualCable.IsRecording(RenamedRecording with { AdapterName = null }));

        // Find returns the first matching end wherever it sits in the list, and null when there is
        // none.
        Assert.Same(RenamedPlayback, VirtualCable.FindPlayback([Speakers, StockRecording, RenamedPlayback]));
        Assert.Same(StockRecording, VirtualCable.FindRecording([Speakers, RenamedPlayback, StockRecording]));
        Assert.Null(VirtualCable.FindRecording([Speakers, StockPlayback]));
    }

    [Fact]
    public void OnlyTheRenamedRecordingEndCarriesTheMixName()
    {
        Assert.True(VirtualCable.HasRecordingName(RenamedRecording));
        Assert.False(VirtualCable.HasRecordingName(StockRecording));
        // The mix name alone is not enough; the adapter must match as well.
        Assert.False(VirtualCable.HasRecordingName(RenamedRecording with { AdapterName = "Other" }));
    }

    [Fact]
    public void DisplayNameAddsTheAdapterInBrackets()
    {
        Assert.Equal("QuariVik Mic Mix (VB-Audio Virtual Cable)", RenamedRecording.ToString());
        // Without an adapter, only the device name is shown.
        Assert.Equal("Headphones", new AudioDevice("out-4", "Headphones").ToString());
    }

    [Fact]
    public void PreferredOutputIsTheBroadcastDeviceThenTheCableThenAnyCableInputName()
    {
        var broadcast = new AudioDevice("out-5", "Speakers", "QuariVik Broadcast");
        var otherCable = new AudioDevice("out-6", "CABLE Input 16ch", "VB-Audio Cable A");
        // The broadcast adapter wins even when listed last; next comes the cable's playback end,
        // then a device on any adapter whose name starts the way the stock playback name does.
        Assert.Same(broadcast, BroadcastOutput.Preferred([Speakers, otherCable, StockPlayback, broadcast]));
        Assert.Same(StockPlayback, BroadcastOutput.Preferred([Speakers, otherCable, StockPlayback]));
        Assert.Same(otherCable, BroadcastOutput.Preferred([Speakers, otherCable]));
        Assert.Null(BroadcastOutput.Preferred([Speakers]));
    }
}
