/*
 * Fetches station and now-playing metadata as JSON from two broadcaster APIs and from
 * stream-server status documents, and downloads artwork images, all through one shared HttpClient.
 * Every JSON fetch goes through GetJson, which yields null for "nothing there" statuses and throws
 * for other failures. Values are read through Field, which trims strings and treats blank or
 * non-string values as missing. Artwork paths from the second API are URL templates that
 * SizeArtwork fills in before the URL is returned.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows.Media.Imaging;

namespace RadioPresets;

internal sealed record StationMetadata(string? Name, string? Logo);
internal sealed record TrackMetadata(string? Title, string? Artist, string? Artwork)
{
    /// <summary>
    /// OfType&lt;string&gt; drops null parts, so a title with no artist shows the title alone, and
    /// a track with neither gives an empty string.
    /// </summary>
    internal string DisplayText => string.Join("  ·  ", new[] { Title, Artist }.OfType<string>());
}

internal static class RadioMetadata
{
    /// <summary>
    /// One client serves every request; a request that runs past 8 seconds ends in an exception
    /// rather than a null result.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };
    private const string IHeartApi = "https://nz.api.iheart.com/api/";
    /// <summary>
    /// Default headers go on every request, so the User-Agent is set once here, before the client
    /// is first used.
    /// </summary>
    static RadioMetadata() => Client.DefaultRequestHeaders.UserAgent.ParseAdd("RadioPresets/1.0");

    internal static async Task<StationMetadata?> GetIHeartStation(string code, CancellationToken token)
    {
        using var document = await GetJson(IHeartApi + "v2/content/liveStations/" + Uri.EscapeDataString(code), token);
        // Null covers a missing document, a non-object root, and a "hits" value that is absent,
        // not an array, or empty; only the first hit is used.
        if (document?.RootElement is not { ValueKind: JsonValueKind.Object } root ||
            !root.TryGetProperty("hits", out var hits) || hits.ValueKind != JsonValueKind.Array || hits.GetArrayLength() == 0)
        {
            return null;
        }
        var first = hits[0];
        return new(Field(first, "name"), Field(first, "logo"));
    }

    internal static async Task<TrackMetadata?> GetIHeartTrack(string code, CancellationToken token)
    {
        using var document = await GetJson(IHeartApi + "v3/live-meta/stream/" + Uri.EscapeDataString(code) + "/currentTrackMeta", token);
        if (document is null)
        {
            return null;
        }
        // The root is not checked for being an object, because Field returns null for any
        // non-object element, which then ends in the null result below.
        var root = document.RootElement;
        var track = new TrackMetadata(Field(root, "title"), Field(root, "artist"), Field(root, "imagePath"));
        return track.Title is null && track.Artist is null ? null : track;
    }

    internal static async Task<(StationMetadata Station, TrackMetadata? Track)> GetRova(string station,
                                                                                          string region,
                                                                                          CancellationToken token)
    {
        using var document = await GetJson(
            $"https://radio-api.mediaworks.nz/radio-api/v3/station/{Uri.EscapeDataString(station)}/{Uri.EscapeDataString(region)}/web", token);
        if (document?.RootElement is not { ValueKind: JsonValueKind.Object } root)
        {
            // Callers get a tuple whose Station is null, so they must check it before use.
            return default;
        }

        var name = Field(root, "name");
        var stationLogo = Field(root, "logo");
        // When the station has no logo of its own, the first show that carries one supplies it.
        if (stationLogo is null && root.TryGetProperty("shows", out var shows) && shows.ValueKind == JsonValueKind.Array)
        {
            foreach (var show in shows.EnumerateArray())
            {
                stationLogo = Field(show, "logo");
                if (stationLogo is not null) break;
            }
        }

        var meta = new StationMetadata(name, SizeArtwork(stationLogo));
        if (!root.TryGetProperty("nowPlaying", out var nowPlaying) || nowPlaying.ValueKind != JsonValueKind.Array)
        {
            return (meta, null);
        }

        foreach (var item in nowPlaying.EnumerateArray())
        {
            var status = Field(item, "status");
            // Only items of type "Song" count; a missing status is accepted, but any other status
            // must be "Playing". The first qualifying item in array order wins.
            if (!string.Equals(Field(item, "type"), "Song", StringComparison.OrdinalIgnoreCase) ||
                (status is not null && !string.Equals(status, "Playing", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var title = Field(item, "name");
            var artist = Field(item, "artist");
            if (title is null && artist is null) continue;
            var artwork = Field(item, "artwork") ?? Field(item, "largeArtwork");
            return (meta, new TrackMetadata(title, artist, SizeArtwork(artwork)));
        }
        return (meta, null);
    }

    internal static bool IsHttpUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https"
        && !string.IsNullOrEmpty(uri.Host);

    // Icecast stream-metadata documents:
    //     {"icestats": {"source": [{"artist": "...", "songtitle": "..."}]}}
    // Multi-mount servers list several sources, so the one matching the stream's own
    // mount path is chosen; a single source is taken as-is.
    internal static async Task<TrackMetadata?> GetStreamTrack(string metadataUrl, string streamUrl, CancellationToken token)
    {
        using var document = await GetJson(metadataUrl, token);
        return document is null ? null : ParseStreamTrack(document.RootElement, streamUrl);
    }

    internal static TrackMetadata? ParseStreamTrack(JsonElement root, string streamUrl)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        JsonElement item = root;
        if (root.TryGetProperty("icestats", out var icestats))
        {
            if (icestats.ValueKind != JsonValueKind.Object || !icestats.TryGetProperty("source", out item))
            {
                return null;
            }
            if (item.ValueKind == JsonValueKind.Array)
            {
                var sources = item.EnumerateArray().Where(source => source.ValueKind == JsonValueKind.Object).ToArray();
                string? path = Uri.TryCreate(streamUrl, UriKind.Absolute, out var uri) ? uri.AbsolutePath : null;
                item = path is null
                    ? default
                    : sources.FirstOrDefault(source => MatchesMount(source, path));
                if (item.ValueKind == JsonValueKind.Undefined && sources.Length == 1)
                {
                    item = sources[0];
                }
            }
        }
        var artist = Field(item, "artist");
        var title = Field(item, "songtitle") ?? Field(item, "songTitle") ?? Field(item, "title");
        if (title is null)
        {
            return null;
        }
        // Example: "Band - Song" becomes artist "Band" and title "Song". Requiring separator > 0
        // and text after it leaves " - Song" and "Band - " unsplit.
        if (artist is null)  // metadata that carries only "Artist - Title" in the title field
        {
            var separator = title.IndexOf(" - ", StringComparison.Ordinal);
            if (separator > 0 && separator + 3 < title.Length)
            {
                artist = title[..separator].Trim();
                title = title[(separator + 3)..].Trim();
            }
        }
        return new(title, artist, null);
    }

    // An Icecast source's "mount" holds the stream path; Shoutcast reports it as a
    // full "listenurl", which reduces to the same path.
    private static bool MatchesMount(JsonElement source, string path)
    {
        var mount = Field(source, "mount");
        if (mount is null && Uri.TryCreate(Field(source, "listenurl"), UriKind.Absolute, out var listen))
        {
            mount = listen.AbsolutePath;
        }
        // A null mount never equals the non-null path. Trimming "/" from both ends lets "/live"
        // match "/live/".
        return string.Equals(mount?.TrimEnd('/'), path.TrimEnd('/'), StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: "…/[width]x[height].jpg" becomes "…/240x240.jpg"; a path without placeholders is
    /// returned unchanged.
    /// </summary>
    private static string? SizeArtwork(string? path) =>
        path?.Replace("[width]", "240").Replace("[height]", "240");

    internal static async Task<BitmapSource?> GetImage(string? path, CancellationToken token) =>
        IsHttpUrl(path) ? WindowsMedia.DecodeCenteredSquare(await Client.GetByteArrayAsync(path!, token).ConfigureAwait(false)) : null;

    private static async Task<JsonDocument?> GetJson(string url, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await Client.SendAsync(request, token);
        // These three statuses mean "no data" and return null. Any other non-success status throws
        // at EnsureSuccessStatusCode, and a malformed body throws from ParseAsync.
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        // The caller owns the returned document and must dispose it; each caller here does so with
        // using.
        return await JsonDocument.ParseAsync(stream, cancellationToken: token);
    }

    /// <summary>
    /// Example: "  Foo " gives "Foo". Whitespace-only text, a number, a missing key, or an element
    /// that is not an object (including default) all give null.
    /// </summary>
    private static string? Field(JsonElement item, string key) =>
        item.ValueKind == JsonValueKind.Object
        && item.TryGetProperty(key, out var value)
        && value.ValueKind == JsonValueKind.String
        && value.GetString() is { } text && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;
}
