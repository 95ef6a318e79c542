/*
 * Exports a town's presets to indented JSON in a version-1 envelope and imports such a file into a
 * new Town. Import validates every field and throws InvalidDataException on the first bad entry.
 * Before storing, it trims names and URLs, turns blank optional fields into null, defaults the
 * stream type to "Auto" and lower-cases Rova slugs. Merge appends imported presets to an existing
 * town, skipping any whose band, frequency and case-insensitive name are already present.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadioPresets;

internal static class TownTransfer
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching on read. Export and
    /// Import share these options, so the field names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    internal static void Export(string path, Town town)
    {
        var stations = town.Presets.Select(preset => new StationData(
            preset.Name,
            preset.Band,
            preset.Frequency,
            preset.Url,
            preset.StreamType,
            preset.IHeartStationCode,
            preset.IHeartTrackCode,
            preset.RovaStation,
            preset.RovaRegion,
            preset.MetadataUrl)).ToArray();
        // The version is written as 1, and Import rejects any other version.
        File.WriteAllText(path, JsonSerializer.Serialize(new TownFile(1, new TownData(town.Name, stations)), JsonOptions));
    }

    internal static Town Import(string path)
    {
        // The file stream is disposed once parsing finishes.
        using var input = File.OpenRead(path);
        return Import(input);
    }

    internal static Town Import(Stream input)
    {
        // Malformed JSON surfaces here as a JsonException, not as InvalidDataException.
        var file = JsonSerializer.Deserialize<TownFile>(input, JsonOptions);
        // Rejects a null document, a version other than 1, a missing town, name or preset array, a
        // blank name, or a name longer than 100 characters after trimming.
        if (file?.Version != 1 || file.Town is not { Name: { } name, Presets: { } presets } || string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100)
        {
            throw new InvalidDataException("Expected a Radio Presets town JSON file with a town name and a preset list.");
        }

        var town = new Town { Name = name.Trim() };
        for (var index = 0; index < presets.Length; index++)
        {
            var item = presets[index];
            // A null array entry counts as invalid. The message is 1-based, so presets[0] is
            // reported as "Preset 1". One bad entry fails the whole import, and no partial town is
            // returned.
            if (item is null || !Valid(item))
            {
                throw new InvalidDataException($"Preset {index + 1} has an invalid name, band, frequency, stream URL, or metadata setting.");
            }

            town.Presets.Add(new Preset
            {
                Name = item.Name.Trim(),
                Band = item.Band,
                Frequency = item.Frequency,
                Url = item.Url.Trim(),
                StreamType = item.StreamType ?? "Auto",
                IHeartStationCode = Optional(item.IHeartStationCode),
                IHeartTrackCode = Optional(item.IHeartTrackCode),
                RovaStation = Optional(item.RovaStation)?.ToLowerInvariant(),
                RovaRegion = Optional(item.RovaRegion)?.ToLowerInvariant(),
                MetadataUrl = Optional(item.MetadataUrl)
            });
        }
        return town;
    }

    internal static int Merge(Town destination, Town imported)
    {
        // The key is band, frequency and upper-cased name, so "Kiss FM" and "KISS FM" on the same
        // band and frequency collide.
        var keys = destination.Presets.Select(preset => (preset.Band, preset.Frequency, Name: preset.Name.ToUpperInvariant())).ToHashSet();
        var added = 0;
        foreach (var preset in imported.Presets)
        {
            // Add returns false for a key already present. Because imported keys are added as they
            // pass, duplicates within the imported list are kept only once.
            if (!keys.Add((preset.Band, preset.Frequency, preset.Name.ToUpperInvariant())))
            {
                continue;
            }

            // The imported Preset instance itself is appended.
            destination.Presets.Add(preset);
            added++;
        }
        return added;
    }

    private static bool Valid(StationData item)
    {
        // FM must be 87.5–108 with at most three decimals: 98.1 passes, while 98.1234 fails
        // because rounding changes it. AM must be a whole number from 531 to 1701, so 999.5 fails.
        // Band matching is case-sensitive, so "fm" is invalid.
        var valid = item.Band switch
        {
            "FM" => item.Frequency is >= 87.5m and <= 108m && item.Frequency == decimal.Round(item.Frequency, 3),
            "AM" => item.Frequency is >= 531m and <= 1701m && item.Frequency == decimal.Truncate(item.Frequency),
            _ => false
        };
        var rovaStation = Optional(item.RovaStation);
        var rovaRegion = Optional(item.RovaRegion);
        // The stream URL must be an absolute http or https URI with a host. The stream type must
        // be null or one of the exact listed strings. Rova fields must be both absent, or both
        // valid slugs.
        return valid &&
               !string.IsNullOrWhiteSpace(item.Name) && item.Name.Trim().Length <= 100 &&
               item.Url is { Length: <= 4096 } &&
               Uri.TryCreate(item.Url.Trim(), UriKind.Absolute, out var uri) &&
               uri.Scheme is "http" or "https" &&
               !string.IsNullOrEmpty(uri.Host) &&
               item.StreamType is null or "Auto" or "HLS" or "Icecast 2" or "SHOUTcast" &&
               (Optional(item.MetadataUrl) is not { } metadata || metadata.Length <= 4096 && RadioMetadata.IsHttpUrl(metadata)) &&
               ValidCode(Optional(item.IHeartStationCode)) &&
               ValidCode(Optional(item.IHeartTrackCode)) &&
               (rovaStation is null && rovaRegion is null || ValidSlug(rovaStation) && ValidSlug(rovaRegion));
    }

    /// <summary>
    /// Blank or whitespace input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Null is allowed; otherwise the code must be at most 18 ASCII digits.
    /// </summary>
    private static bool ValidCode(string? value) => value is null || value.Length <= 18 && value.All(char.IsAsciiDigit);
    private static bool ValidSlug(string? value) => value is not null && value.Length <= 80 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// These records mirror the JSON shape, serialized in camelCase as "version", "town", "presets"
    /// and so on.
    /// </summary>
    private sealed record TownFile(int Version, TownData Town);
    private sealed record TownData(string Name, StationData[] Presets);
    private sealed record StationData(
        string Name,
        string Band,
        decimal Frequency,
        string Url,
        string? StreamType,
        string? IHeartStationCode,
        string? IHeartTrackCode,
        string? RovaStation,
        string? RovaRegion,
        string? MetadataUrl);
}
