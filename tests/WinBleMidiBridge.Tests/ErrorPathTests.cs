using Xunit;
using static WinBleMidiBridge.Tests.BridgeProcess;

namespace WinBleMidiBridge.Tests;

/// <summary>The error paths that the jobs rest on; after each, the bridge goes on.</summary>
public class ErrorPathTests
{
    [Fact]
    public void BadLines_GiveErrors_AndReadingGoesOn()
    {
        using var bridge = new BridgeProcess();
        bridge.Send("");
        bridge.Send("not json");
        Assert.Equal("invalid_json", Text(bridge.Expect("error"), "code"));
        bridge.Send("""{"cmd":"nope"}""");
        Assert.Equal("Unknown cmd", Text(bridge.Expect("error"), "message"));
        bridge.Send("{}");
        Assert.Equal("Unknown cmd", Text(bridge.Expect("error"), "message"));
        // No connect has been sent, so this well-formed write is refused.
        bridge.Send("""{"cmd":"write","data":"kDxk"}""");
        Assert.Equal("Not connected", Text(bridge.Expect("error"), "message"));
        // Five lines went in but only four errors are counted, so the empty line is expected to
        // give none.
        Assert.Equal(4, bridge.Seen.Count(e => Kind(e) == "error"));
    }

    [Fact]
    public void FailedConnects_SayWhy_AndDisconnectWhereAttempted()
    {
        using var bridge = new BridgeProcess();
        bridge.Send("""{"cmd":"connect","id":"zz"}""");
        Assert.Equal("Invalid device id", Text(bridge.Expect("error"), "message"));
        bridge.Send("""{"cmd":"connect","id":"99"}""");
        Assert.Equal("BluetoothLEDevice is null", Text(bridge.Expect("error"), "message"));
        bridge.Expect("disconnected", "99");
        bridge.Send("""{"cmd":"connect","id":"3C4D5E6F7081"}""");
        Assert.Equal("GattServicesForUuid failed: Success", Text(bridge.Expect("error"), "message"));
        bridge.Expect("disconnected", Pulse);
        Assert.DoesNotContain(bridge.Seen, e => Kind(e) == "connected" || Text(e, "id") == "zz");
    }

    [Fact]
    public void FailedWrites_GiveErrors_AndTheConnectionGoesOn()
    {
        using var bridge = new BridgeProcess();
        bridge.Send("""{"cmd":"connect","id":"1A2B3C4D5E6F"}""");
        bridge.Expect("connected");
        bridge.Send("""{"cmd":"write","data":"@@@"}""");
        bridge.Expect("error");
        bridge.Send("""{"cmd":"write","data":"kDxk"}""");
        bridge.Expect("midiData", Keys);
        bridge.KeepOnly(Pads);
        bridge.Send("""{"cmd":"write","data":"kDxk"}""");
        Assert.Equal("Write failed: Unreachable", Text(bridge.Expect("error"), "message"));
    }

    [Fact]
    public void NoRadio_StopsTheScan_WithoutRestart()
    {
        using var bridge = new BridgeProcess(withPeripherals: false);
        bridge.Send("""{"cmd":"startScan"}""");
        bridge.Expect("scanStarted");
        Assert.Equal("RadioNotAvailable", Text(bridge.Expect("scanStopped"), "error"));
        Assert.Empty(bridge.During(1.2, "scanStarted"));
    }

    [Fact]
    public void FailingScanner_IsRestarted_AndFindsDevicesAgain()
    {
        using var bridge = new BridgeProcess();
        bridge.WritePeripherals("not peripherals");
        bridge.Send("""{"cmd":"startScan"}""");
        Assert.Equal("OtherError", Text(bridge.Expect("scanStopped"), "error"));
        Assert.Equal("True", Text(bridge.Expect("scanStarted"), "recovered"));
        bridge.KeepOnly(Keys);
        bridge.Expect("deviceFound", Keys);
    }
}
