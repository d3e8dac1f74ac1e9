/*
 * Serializes events as one JSON line each on stdout.
 */
using System.Text.Json;

internal static class Protocol {
    public static void WriteEvent(object evt) { Console.WriteLine(JsonSerializer.Serialize(evt)); Console.Out.Flush(); }
    /// <summary>
    /// Missing or non-string properties yield null.
    /// </summary>
    public static string? GetString(JsonElement root,string name)=>root.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
}
