/*
 * Tests how now-playing metadata is read and how playlist URLs are recognised. One test serves
 * status JSON from a local HttpListener and reads it through GetStreamTrack, one parses JSON
 * directly, and one checks IsPlaylist.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RadioPresets.Tests;

public class MetadataTests
{
    [Fact]
    public async Task GetStreamTrackTakesTheSourceOfTheStreamsMount()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                var path = context.Request.Url!.AbsolutePath;
                // Only /status sends a body; /empty answers 204 and other paths 404, and the test
                // expects a null track for both.
                context.Response.StatusCode = path switch { "/status" => 200, "/empty" => 204, _ => 404 };
                if (path == "/status")
                {
                    var body = Encoding.UTF8.GetBytes("""
                        {"icestats": {"source": [
                            {"mount": "/other", "artist": "Wrong", "songtitle": "Mount"},
                            {"listenurl": "http://radio.test:8000/live", "artist": "Artist", "songtitle": "Title"},
                            {"mount": "/live2", "title": "Other - Song"}]}}
                        """);
                    await context.Response.OutputStream.WriteAsync(body);
                }
                // Closing each response finishes the client's request.
                context.Response.Close();
            }
        });

        var address = $"http://127.0.0.1:{port}/";
        var track = await RadioMetadata.GetStreamTrack(address + "status", "https://radio.test/live/", CancellationToken.None);
        Assert.Equal(("Title", "Artist"), (track?.Title, track?.Artist));
        Assert.Null(await RadioMetadata.GetStreamTrack(address + "empty", "https://radio.test/live", CancellationToken.None));
        Assert.Null(await RadioMetadata.GetStreamTrack(address + "missing", "https://radio.test/live", CancellationToken.None));

        // Stopping the listener makes GetContextAsync throw, the serving loop catches that and
        // returns, and so the await below completes.
        listener.Stop();
        await serving;
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port, which is read back and released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static TrackMetadata? Parse(string json, string stream = "https://radio.test/live") =>
        RadioMetadata.ParseStreamTrack(JsonDocument.Parse(json).RootElement, stream);

    [Fact]
    public void ParseStreamTrackRules()
    {
        // A single source is taken even when its mount is not the stream's.
        var single = Parse("""{"icestats": {"source": [{"mount": "/other", "title": "AC - DC - Live"}]}}""");
        // The title is split at the first " - ", so "AC - DC - Live" gives the artist "AC" and the
        // title "DC - Live". The display text puts the title before the artist with a spaced
        // middle dot between them.
        Assert.Equal(("DC - Live", "AC"), (single?.Title, single?.Artist));
        Assert.Equal("DC - Live  ·  AC", single?.DisplayText);
        // With several sources and no match there is nothing to read.
        Assert.Null(Parse("""{"icestats": {"source": [{"mount": "/a", "title": "A"}, {"mount": "/b", "title": "B"}]}}"""));
        // A title alone stays whole, and a source without a title gives no track.
        var jingle = Parse("""{"title": "Jingle"}""");
        // A title without " - " gives a null artist.
        Assert.Equal(("Jingle", (string?)null), (jingle?.Title, jingle?.Artist));
        Assert.Null(Parse("""{"icestats": {"source": {"artist": "Artist"}}}"""));
    }

    [Fact]
    public void IsPlaylistLooksAtThePathOnly()
    {
        // The extension is matched ignoring case and only on the path, so a query string is
        // ignored; a relative address does not count.
        Assert.True(StreamPlayback.IsPlaylist("https://radio.test/live/index.M3U8?token=1"));
        Assert.True(StreamPlayback.IsPlaylist("http://radio.test/listen.m3u"));
        Assert.False(StreamPlayback.IsPlaylist("https://radio.test/live.mp3?format=.m3u8"));
        Assert.False(StreamPlayback.IsPlaylist("live/index.m3u8"));
    }
}
