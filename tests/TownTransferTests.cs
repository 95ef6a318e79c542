/*
 * Tests town files and the store. Import trims text, fills defaults and lowercases the Rova
 * fields, and it rejects a file with a bad version, band or Rova pair. Export is read back by
 * Import, merging skips duplicate presets, and TownStore keeps towns and recordings across a save
 * and a load.
 */
using System.Text;

namespace RadioPresets.Tests;

public class TownTransferTests
{
    private static Town Import(string json) => TownTransfer.Import(new MemoryStream(Encoding.UTF8.GetBytes(json)));

    /// <summary>
    /// Uses a triple-dollar raw string, so the JSON braces stay literal and only {{{version}}} is
    /// filled in; the town name is padded on purpose.
    /// </summary>
    private static string TownJson(string presets, int version = 1) =>
        $$$"""{"version": {{{version}}}, "town": {"name": "  Wellington  ", "presets": [{{{presets}}}]}}""";

    /// <summary>
    /// Padded name and URL, mixed-case Rova values and a blank iHeart track code, to exercise
    /// trimming, lowercasing and blank removal.
    /// </summary>
    private const string Rock = """{"name": " The Rock ", "band": "FM", "frequency": 98.1, "url": " https://stream.test/rock ", "rovaStation": "The-Rock", "rovaRegion": "Wellington", "iHeartTrackCode": "  "}""";

    [Fact]
    public void ImportTrimsAndFillsDefaults()
    {
        var town = Import(TownJson(Rock));

        Assert.Equal("Wellington", town.Name);
        var preset = Assert.Single(town.Presets);
        Assert.Equal("The Rock", preset.Name);
        Assert.Equal(98.1m, preset.Frequency);
        Assert.Equal("https://stream.test/rock", preset.Url);
        Assert.Equal("Auto", preset.StreamType);
        // A code of only spaces is stored as null.
        Assert.Null(preset.IHeartTrackCode);
        Assert.Equal("the-rock", preset.RovaStation);
        Assert.Equal("wellington", preset.RovaRegion);
    }

    [Fact]
    public void ImportRejectsBadFiles()
    {
        // Version 2 is rejected with a message that names a town JSON file.
        Assert.Contains("town JSON file", Assert.Throws<InvalidDataException>(() => Import(TownJson(Rock, version: 2))).Message);
        const string badBand = """{"name": "Bad", "band": "LW", "frequency": 98.1, "url": "https://stream.test/bad"}""";
        // Presets are counted from 1, so a bad band in the second preset gives "Preset 2 ".
        Assert.StartsWith("Preset 2 ", Assert.Throws<InvalidDataException>(() => Import(TownJson(Rock + "," + badBand))).Message);
        const string noRegion = """{"name": "Rock", "band": "FM", "frequency": 98.1, "url": "https://stream.test/rock", "rovaStation": "rock"}""";
        // A Rova station without a Rova region is rejected.
        Assert.StartsWith("Preset 1 ", Assert.Throws<InvalidDataException>(() => Import(TownJson(noRegion))).Message);
    }

    [Fact]
    public void ExportIsReadBackByImport()
    {
        // The second preset adds AM, HLS and a metadata URL, so the round trip covers those fields
        // too.
        var town = Import(TownJson(Rock + """, {"name": "News", "band": "AM", "frequency": 1035, "url": "https://stream.test/news.m3u8", "streamType": "HLS", "metadataUrl": "https://stream.test/status"}"""));
        var path = Path.GetTempFileName();
        try
        {
            TownTransfer.Export(path, town);
            var back = TownTransfer.Import(path);

            Assert.Equal(town.Name, back.Name);
            Assert.Equal(
                town.Presets.Select(p => (p.Name, p.Band, p.Frequency, p.Url, p.StreamType, p.RovaStation, p.RovaRegion, p.MetadataUrl)),
                back.Presets.Select(p => (p.Name, p.Band, p.Frequency, p.Url, p.StreamType, p.RovaStation, p.RovaRegion, p.MetadataUrl)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MergeSkipsDuplicatesByBandFrequencyAndName()
    {
        var destination = new Town { Name = "Wellington", Presets = [new Preset { Name = "Rock", Band = "FM", Frequency = 98.1m }] };
        var imported = new Town
        {
            Name = "WELLINGTON",
            Presets =
            [
                new Preset { Name = "ROCK", Band = "FM", Frequency = 98.1m },
                new Preset { Name = "Rock", Band = "FM", Frequency = 98.2m },
                new Preset { Name = "News", Band = "AM", Frequency = 1035 },
                new Preset { Name = "news", Band = "AM", Frequency = 1035 }
            ]
        };

        // Band, frequency and name form the key, with the name compared ignoring case. "ROCK" FM
        // 98.1 matches the existing preset, 98.2 and "News" are added, and "news" duplicates the
        // News just added, so 2 presets are added.
        Assert.Equal(2, TownTransfer.Merge(destination, imported));
        Assert.Equal(["Rock", "Rock", "News"], destination.Presets.Select(preset => preset.Name));
        Assert.Equal([98.1m, 98.2m, 1035m], destination.Presets.Select(preset => preset.Frequency));
    }

    [Fact]
    public void TownsAndRecordingsLastBetweenRuns()
    {
        // Points at a folder that does not exist yet, so Load gives an empty list and Save has to
        // create the folder.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "towns.json");
        Assert.Empty(TownStore.Load(path));
        var town = Import(TownJson(Rock));
        var started = new DateTimeOffset(2026, 3, 5, 8, 30, 0, TimeSpan.FromHours(13));
        town.Presets[0].Recordings.Add(new RecordingEntry("/music/Wellington-98.1MHz-0.wav", started));
        try
        {
            TownStore.Save(path, [town]);
            var preset = Assert.Single(Assert.Single(TownStore.Load(path)).Presets);

            Assert.Equal(("The Rock", 98.1m, "the-rock"), (preset.Name, preset.Frequency, preset.RovaStation));
            // DateTimeOffset equality compares the instant, so this checks that the start time
            // survives the round trip.
            Assert.Equal(new RecordingEntry("/music/Wellington-98.1MHz-0.wav", started), Assert.Single(preset.Recordings));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
