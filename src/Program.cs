/*
 * Queues each non-blank stdin line, parsed as JSON, for a background runtime, then shuts the
 * runtime down when input ends.
 */
using System.Text.Json;
using WinBleMidiBridge;

BridgeRuntime runtime = new();
_ = Task.Run(() => runtime.RunAsync());
while (Console.ReadLine() is { } line) {
    if (string.IsNullOrWhiteSpace(line)) continue;
    // Clone outlives the disposed document.
    try { using JsonDocument command = JsonDocument.Parse(line); runtime.Enqueue(command.RootElement.Clone()); }
    catch (Exception error) { Protocol.WriteEvent(new { type = "error", code = "invalid_json", message = error.Message }); }
}
runtime.RequestShutdown(); await runtime.ShutdownAsync();
