using Xunit;
using static WinBleMidiBridge.Tests.BridgeProcess;

namespace WinBleMidiBridge.Tests;

/// <summary>One test a job of shared/JOBS.md, through the bridge as users start it.</summary>
public class JobTests
{
    [Fact]
    public void Start_SaysReady()
    {
        using var bridge = new BridgeProcess();
        bridge.Expect("ready");
    }

    [Fact]
    public void FilteredScan_FindsOnlyMidiDevices_AndResolvesAMissingName()
    {
        using var bridge = new BridgeProcess();
        bridge.Send("""{"cmd":"startScan"}""");
        // The filter is the BLE-MIDI service UUID.
        Assert.Equal("03b80e5a-ede8-4b33-a751-6ce34ec4c700", Text(bridge.Expect("scanStarted"), "serviceUuid"));
        var keys = bridge.Expect("deviceFound", Keys);
        Assert.Equal(("Keys", "True", "True", "-52"), (Text(keys, "name"), Text(keys, "hasName"), Text(keys, "advertisesMidiService"), Text(keys, "rssi")));
        // Pads is expected to arrive first without an advertised name, then with the name that the
        // device lookup gives.
        Assert.Equal("Pads", Text(bridge.Expect("deviceUpdated", Pads), "name"));
        bridge.Expect("deviceFound", Keys);
        Assert.DoesNotContain(bridge.Seen, e => Text(e, "id") == Pulse);
    }

    [Fact]
    public void UnfilteredScan_FindsEveryDevice()
    {
        using var bridge = new BridgeProcess();
        bridge.Send("""{"cmd":"startScanUnfiltered"}""");
        Assert.Equal("", Text(bridge.Expect("scanStarted"), "serviceUuid"));
        Assert.Equal("False", Text(bridge.Expect("deviceFound", Pulse), "advertisesMidiService"));
        Assert.Equal("True", Text(bridge.Expect("deviceFound", Keys), "advertisesMidiService"));
    }

    [Fact]
    public void StopScan_EndsTheDeviceReports()
    {
        using var bridge = new BridgeProcess();
        bridge.Send("""{"cmd":"startScan"}""");
        bridge.Expect("deviceFound");
        bridge.Send("""{"cmd":"stopScan"}""");
        Assert.Equal("", Text(bridge.Expect("scanStopped"), "error"));
        Assert.Empty(bridge.During(1.2, "deviceFound"));
    }

    [Fact]
    public void ScanLosesASilentDevice_ButNotTheConnectedOne()
    {
        using var bridge = new BridgeProcess();
        bridge.Send("""{"cmd":"connect","id":"1A2B3C4D5E6F"}""");
        bridge.Expect("connected");
        bridge.Send("""{"cmd":"startScan"}""");
        bridge.Expect("deviceFound", Keys);
        bridge.Expect("deviceFound", Pads);
        // Keys and Pads both leave the file, and the filter hides Pulse, so no further
        // advertisement arrives.
        bridge.KeepOnly(Pulse);
        bridge.Expect("deviceLost", Pads, seconds: 11);
        // Reads on briefly, so that a deviceLost for Keys would be in Seen if one came.
        bridge.During(0.5, "deviceLost");
        Assert.DoesNotContain(bridge.Seen, e => Kind(e) == "deviceLost" && Text(e, "id") == Keys);
    }

    [Fact]
    public void Connect_SendsAndReceivesMidi_ThenDisconnects()
    {
        using var bridge = new BridgeProcess();
        bridge.Send("""{"cmd":"connect","id":"1A2B3C4D5E6F"}""");
        // Expect skips ahead, so scanStopped must come before connecting, and connecting must come
        // before connected.
        bridge.Expect("scanStopped");
        bridge.Expect("connecting", Keys);
        Assert.Equal("Keys", Text(bridge.Expect("connected", Keys), "name"));
        bridge.Send("""{"cmd":"write","data":"kDxk"}""");
        Assert.Equal("kDxk", Text(bridge.Expect("midiData", Keys), "data"));
        bridge.Send("""{"cmd":"disconnect"}""");
        bridge.Expect("disconnected", Keys);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void End_ByExitOrClosedInput_DisconnectsAndExitsWithZero(bool byExitCommand)
    {
        using var bridge = new BridgeProcess();
        bridge.Send("""{"cmd":"connect","id":"1A2B3C4D5E6F"}""");
        bridge.Expect("connected");
        if (byExitCommand) bridge.Send("""{"cmd":"exit"}"""); else bridge.CloseInput();
        bridge.Expect("disconnected", Keys);
        // WaitForExit fails the test if the bridge is still running after 10 seconds.
        Assert.Equal(0, bridge.WaitForExit());
    }
}
