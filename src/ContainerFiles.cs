using System.Net.Http;

namespace RadioPresets;

internal static class ContainerFiles
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };

    internal static Task<byte[]> DownloadBytes(string url, CancellationToken token) => Client.GetByteArrayAsync(url, token);
}
