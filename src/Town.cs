/*
 * Holds the saved data for each town. A Town owns its Preset stations, and each Preset owns the
 * RecordingEntry list made while it played, so saving the towns keeps the presets and their
 * recordings together.
 */
using System.Globalization;

namespace RadioPresets;

internal sealed class Town
{
    public string Name { get; set; } = "";
    public List<Preset> Presets { get; set; } = [];
}

internal sealed class Preset
{
    public string Name { get; set; } = "";
    public string Band { get; set; } = "";
    public decimal Frequency { get; set; }
    public string Url { get; set; } = "";
    /// <summary>
    /// The main window treats only the exact value "HLS" as an HLS stream, so this default and any
    /// other value play as a plain stream.
    /// </summary>
    public string StreamType { get; set; } = "Auto";
    public string? IHeartStationCode { get; set; }
    public string? IHeartTrackCode { get; set; }
    public string? RovaStation { get; set; }
    public string? RovaRegion { get; set; }
    public string? MetadataUrl { get; set; }
    public List<RecordingEntry> Recordings { get; set; } = [];

    /// <summary>Digits and '.' only, as "98.1" for FM 98.1 and "1035" for AM 1035.</summary>
    internal string FrequencyText => Frequency.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Band "AM" with 1035 gives "AM 1035 kHz", and any other band, such as "FM" with 98.1, gives
    /// "FM 98.1 MHz".
    /// </summary>
    public string FrequencyLabel => $"{Band} {FrequencyText} {(Band == "AM" ? "kHz" : "MHz")}";
}

internal sealed record RecordingEntry(string Path, DateTimeOffset StartedAt);
