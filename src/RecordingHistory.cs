using System.IO;
using NAudio.Wave;

namespace RadioPresets;

internal static class RecordingHistory
{
    /// <summary>
    /// Finds recordings in the given folders that the history does not know yet:
    /// the given prefix, a Guid ("N" format) name and a readable, non-empty
    /// WAV file. Newly found paths are added to <paramref name="known"/>.
    /// </summary>
    internal static IReadOnlyList<RecordingEntry> Discover(string prefix,
                                                          IEnumerable<string> folders,
                                                          HashSet<string> known)
    {
        var found = new List<RecordingEntry>();
        // Duplicate folder names are skipped ignoring case. Files are still matched by full path
        // through the known set.
        foreach (var folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(folder, prefix + "*.wav"))
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    // The wildcard alone is not strict enough, so the rest of the name must be
                    // exactly a 32-hex-digit Guid.
                    if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                        !Guid.TryParseExact(name[prefix.Length..], "N", out _))
                    {
                        continue;
                    }
                    var full = Path.GetFullPath(path);
                    var info = new FileInfo(full);   // one stat for existence and timestamp
                    // Known files are skipped before they are opened, so they are never read
                    // again.
                    if (!info.Exists || known.Contains(full))
                    {
                        continue;
                    }
                    try
                    {
                        using var reader = new WaveFileReader(full);
                        if (reader.Length == 0)   // header-only container - nothing to play
                        {
                            continue;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or FormatException)
                    {
                        continue;   // not a playable container
                    }
                    // A file is recorded only after it validates, so a rejected or unfinished one
                    // is retried on the next call.
                    known.Add(full);
                    found.Add(new RecordingEntry(full, info.CreationTimeUtc));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return found;
    }
}
