using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WinBleMidiBridge.Tests;

/// <summary>
/// The built bridge as a child process on the stand-in radio, fed a peripherals file in a temporary
/// folder (a copy of stubs/peripherals.json unless a test writes its own).
/// </summary>
public sealed class BridgeProcess : IDisposable
{
    public const string Keys = "1A2B3C4D5E6F", Pads = "2B3C4D5E6F70", Pulse = "3C4D5E6F7081";

    private static readonly string Example = Path.Combine(AppContext.BaseDirectory, "peripherals.json");
    private readonly string folder = Directory.CreateTempSubdirectory("ble-midi-").FullName;
    private readonly Process process;
    private readonly BlockingCollection<string> lines = new();

    public BridgeProcess(bool withPeripherals = true)
    {
        PeripheralsFile = Path.Combine(folder, "peripherals.json");
        if (withPeripherals) File.Copy(Example, PeripheralsFile);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "WinBleMidiBridge.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["BLE_STUB_PERIPHERALS"] = PeripheralsFile },
        };
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) lines.Add(line); else lines.CompleteAdding(); };
        process.BeginOutputReadLine();
    }

    public string PeripheralsFile { get; }

    /// <summary>Every event read so far, in order.</summary>
    public List<JsonElement> Seen { get; } = [];

    public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    /// <summary>Writes the peripherals file whole, so that the bridge never reads half of it.</summary>
    public void WritePeripherals(string content)
    {
        File.WriteAllText(PeripheralsFile + ".new", content);
        File.Move(PeripheralsFile + ".new", PeripheralsFile, overwrite: true);
    }

    /// <summary>Keeps only the example's peripherals with these addresses.</summary>
    public void KeepOnly(params string[] addresses) => WritePeripherals(new JsonArray(JsonNode.Parse(File.ReadAllText(Example))!
        .AsArray().Where(p => addresses.Contains((string?)p!["address"])).Select(p => p!.DeepClone()).ToArray()).ToJsonString());

    public static string Kind(JsonElement e) =>
        (e.TryGetProperty("type", out var t) ? t : e.GetProperty("event")).GetString()!;

    public static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : null;

    private static bool Matches(JsonElement e, string kind, string? id) => Kind(e) == kind && (id == null || Text(e, "id") == id);

    /// <summary>Reads events until one of this kind (and, if given, this id) comes; fails after the time-out.</summary>
    public JsonElement Expect(string kind, string? id = null, double seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (Next(deadline) is { } e)
        {
            if (Matches(e, kind, id)) return e;
        }
        throw new Xunit.Sdk.XunitException($"no {kind} {id} within {seconds} s; seen:\n{string.Join("\n", Seen)}");
    }

    /// <summary>Reads events for this long; the events of this kind (and id) that came.</summary>
    public List<JsonElement> During(double seconds, string kind, string? id = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var found = new List<JsonElement>();
        while (Next(deadline) is { } e)
        {
            if (Matches(e, kind, id)) found.Add(e);
        }
        return found;
    }

    private JsonElement? Next(DateTime deadline)
    {
        var left = deadline - DateTime.UtcNow;
        if (left <= TimeSpan.Zero || !lines.TryTake(out var line, left)) return null;
        var e = JsonDocument.Parse(line).RootElement;
        Seen.Add(e);
        return e;
    }

    public void CloseInput() => process.StandardInput.Close();

    public int WaitForExit()
    {
        Xunit.Assert.True(process.WaitForExit(10_000), "the bridge did not end");
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
        Directory.Delete(folder, recursive: true);
    }
}
