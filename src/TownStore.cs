using System.IO;
using System.Text.Json;

namespace RadioPresets;

/// <summary>Keeps the towns, their presets and their recordings in one JSON file between runs.</summary>
internal static class TownStore
{
    internal static List<Town> Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<List<Town>>(File.ReadAllText(path)) ?? [] : [];

    internal static void Save(string path, IEnumerable<Town> towns)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(towns));
    }
}
