/*
 * Tests recordings inside a temporary folder that is made for each test and deleted on Dispose. It
 * covers finding recordings already on disk, naming a new recording and its start and stop rules,
 * and when a new track counts as a song change.
 */
using NAudio.Wave;

namespace RadioPresets.Tests;

public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID-named folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "RadioPresets.Tests." + Guid.NewGuid().ToString("N"));

    public RecordingTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, true);

    private static readonly Preset Rock = new() { Name = "Rock", Band = "FM", Frequency = 98.1m, Url = "https://radio.test/rock" };

    /// <summary>
    /// Writes a 48 kHz 16-bit stereo WAV file with the given number of zero data bytes; 0 bytes
    /// gives a file with only a header.
    /// </summary>
    private string Wave(string name, int bytes)
    {
        var path = Path.Combine(folder, name);
        using var writer = new WaveFileWriter(path, new WaveFormat(48_000, 16, 2));
        writer.Write(new byte[bytes], 0, bytes);
        return path;
    }

    [Fact]
    public void DiscoverFindsOnlyNewPlayableRecordings()
    {
        // Only files named with this prefix, a GUID of 32 hex digits and ".wav" qualify, and only
        // when they are not known and have audio data. The known, header-only, "notaguid" and
        // Auckland files are all skipped.
        const string prefix = "Wellington-98.1MHz-";
        var known = Wave(prefix + Guid.NewGuid().ToString("N") + ".wav", 400);
        var fresh = Wave(prefix + Guid.NewGuid().ToString("N") + ".wav", 400);
        var headerOnly = prefix + Guid.NewGuid().ToString("N") + ".wav";
        Wave(headerOnly, 0);
        Wave(prefix + "notaguid.wav", 400);
        Wave("Auckland-98.1MHz-" + Guid.NewGuid().ToString("N") + ".wav", 400);
        var set = new HashSet<string> { known };

        // The folder is passed twice, yet the fresh file is found once, and it is added to the
        // known set.
        var found = RecordingHistory.Discover(prefix, [folder, folder], set);
        Assert.Equal([fresh], found.Select(entry => entry.Path));
        Assert.Contains(fresh, set);

        // Once the header-only file is rewritten with data, it is found; after that, being known
        // keeps it out of the next search.
        var filled = Wave(headerOnly, 400);
        Assert.Equal([filled], RecordingHistory.Discover(prefix, [folder], set).Select(entry => entry.Path));
        Assert.Empty(RecordingHistory.Discover(prefix, [folder], set));
    }

    [Fact]
    public void RecordingIsNamedByTownAndFrequency()
    {
        var playback = new StreamPlayback(Rock.Url, null, 100, _ => { });
        // "St. John's" becomes "St-John-s": each run of other characters becomes one hyphen, and
        // FM 98.1 becomes "98.1MHz".
        var path = playback.StartRecording(folder, "St. John's", Rock);

        Assert.StartsWith("St-John-s-98.1MHz-", Path.GetFileName(path));
        Assert.True(playback.IsRecording);
        // A second start while recording throws, and a second stop gives null.
        Assert.Throws<InvalidOperationException>(() => playback.StartRecording(folder, "St. John's", Rock));
        Assert.Equal(path, playback.StopRecording());
        Assert.Null(playback.StopRecording());
        Assert.True(File.Exists(path));
        // A town name with no letters or digits falls back to "Town", and AM 1035 becomes
        // "1035kHz".
        Assert.Equal("Town-1035kHz-", StreamRecording.FilePrefix("...", new Preset { Band = "AM", Frequency = 1035 }));
    }

    [Fact]
    public void SongChangeRules()
    {
        // Titles compare ignoring case. A null track or a blank title changes nothing, a missing
        // artist is not a change, and another artist with the same title is a change.
        var songs = new SongChangeDetector();
        Assert.False(songs.Observe(new TrackMetadata("One", "Artist", null)));   // the first title
        Assert.False(songs.Observe(null));                                       // a failed request
        Assert.False(songs.Observe(new TrackMetadata(" ", "Other", null)));      // a blank title
        Assert.False(songs.Observe(new TrackMetadata("ONE", null, null)));       // same title, no artist
        Assert.True(songs.Observe(new TrackMetadata("One", "Cover Band", null))); // same title, another artist
        Assert.True(songs.Observe(new TrackMetadata("Two", "Cover Band", null))); // a new title
        Assert.False(songs.Observe(new TrackMetadata("Two", "Cover Band", null)));
    }
}
