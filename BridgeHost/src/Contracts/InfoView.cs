/*
 * A flat JSON view of host details: version strings, memory and CPU figures, RAM, processor,
 * graphics and display lists, and the Windows text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class InfoView
{
    [JsonPropertyName("bridge")]
    public string Bridge { get; set; } = "";

    [JsonPropertyName("webView2")]
    public string WebView2 { get; set; } = "";

    [JsonPropertyName("helper")]
    public string Helper { get; set; } = "";

    [JsonPropertyName("memoryMb")]
    public double MemoryMb { get; set; }

    [JsonPropertyName("cpu")]
    public double Cpu { get; set; }

    [JsonPropertyName("ramGb")]
    public double RamGb { get; set; }

    [JsonPropertyName("processor")]
    public string Processor { get; set; } = "";

    /// <summary>
    /// Graphics and Displays start as empty lists, so a view built without hardware data holds
    /// empty arrays rather than null.
    /// </summary>
    [JsonPropertyName("graphics")]
    public List<string> Graphics { get; set; } = new();

    [JsonPropertyName("windows")]
    public string Windows { get; set; } = "";

    [JsonPropertyName("displays")]
    public List<string> Displays { get; set; } = new();
}
