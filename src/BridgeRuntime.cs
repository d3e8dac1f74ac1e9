using System.Text.Json;
using System.Collections.Concurrent;

namespace WinBleMidiBridge;

internal sealed class BridgeRuntime
{
    private readonly BlockingCollection<JsonElement> commands = new();
    private readonly TaskCompletionSource stopped = new();

    public void Enqueue(JsonElement command) => commands.Add(command);

    public void RequestShutdown() => commands.CompleteAdding();

    public Task ShutdownAsync() => stopped.Task;

    /// <summary>
    /// Each command is awaited before the next one is taken.
    /// </summary>
    public async Task RunAsync()
    {

        var bridge = new Bridge();

        try
        {
            // 起動完了通知
            Protocol.WriteEvent(new { @event = "ready" });

            // コマンドを受け取るループ
            // The queue ends when standard input closes (RequestShutdown); the loop ends and the
            // bridge is still disconnected below.
            foreach (var root in commands.GetConsumingEnumerable())
            {
                try
                {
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
                            // loop; the finally block still disposes and ends the process.
                            return;

                        default:
                            Protocol.WriteEvent(new { @event = "error", message = "Unknown cmd" });
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A command that is not an object or that fails becomes an error event, and
                    // reading continues.
                    Protocol.WriteEvent(new { @event = "error", message = ex.Message });
                }
            }

            await bridge.DisconnectAsync();
        }
        finally
        {
            // 念のためリーク防止
            bridge.Dispose();
            stopped.SetResult();
            // After exit, standard input may still be open with Program.cs waiting on it.
            if (!commands.IsAddingCompleted) Environment.Exit(0);
        }
    }
}
