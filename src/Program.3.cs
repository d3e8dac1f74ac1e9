using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Text.Json;

internal static class Program
{
    /// <summary>
    /// Each command is awaited before the next line is read.
    /// </summary>
    public static async Task Main()
    {

        var bridge = new Bridge();

        try
        {
            // 起動完了通知
            Protocol.WriteEvent(new { @event = "ready" });

            // コマンドを受け取るループ
            while (true)
            {
                var line = Console.ReadLine();
                // ReadLine returns null when standard input closes; the loop ends and the bridge
                // is still disconnected below.
                if (line == null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;

                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;

                    string? cmd = Protocol.GetString(root, "cmd");

                    // A missing cmd is null and falls to the unknown-command error.
                    switch (cmd)
                    {
                        case "startScan":
                            bridge.StartScan();
                            break;

                        case "startScanUnfiltered":
                            bridge.StartScanUnfiltered();
                            break;

                        case "stopScan":
                            bridge.StopScan();
                            break;

                        case "connect":
                            string id = Protocol.GetString(root, "id") ?? "";
                            await bridge.ConnectAsync(id);
                            break;

                        case "disconnect":
                            await bridge.DisconnectAsync();
                            break;

                        case "write":
                            string data = Protocol.GetString(root, "data") ?? "";
                            await bridge.WriteAsync(data);
                            break;

                        case "exit":
                            await bridge.DisconnectAsync();
                            // Disconnect first, since returning skips the disconnect after the
                            // loop; the finally block still disposes.
                            return;

                        default:
                            Protocol.WriteEvent(new { @event = "error", message = "Unknown cmd" });
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Bad JSON or a failing command becomes an error event, and reading continues.
                    Protocol.WriteEvent(new { @event = "error", message = ex.Message });
                }
            }

            await bridge.DisconnectAsync();
        }
        finally
        {
            // 念のためリーク防止
            bridge?.Dispose();
        }
    }
}
