namespace RadioPresets;

/// <summary>
/// Detects song changes by comparing successful metadata observations. A change is reported only
/// when the comparison field itself changed; blank transport failures are safely ignored.
/// </summary>
internal sealed class SongChangeDetector
{
    private string? lastTitle;
    private string? lastArtist;

    /// <summary>Returns true exactly once when a song change should split a recording.</summary>
    internal bool Observe(TrackMetadata? track)
    {
        // A blank or missing title leaves the stored state untouched and never reports a change.
        var title = track?.Title?.Trim();
        if (string.IsNullOrEmpty(title))
        {
            return false;
        }

        var artist = track?.Artist?.Trim();
        if (string.IsNullOrEmpty(artist))
        {
            artist = null;
        }

        // True when the title matches the previous one, ignoring case.
        var sameTitle = string.Equals(title, lastTitle, StringComparison.OrdinalIgnoreCase);
        // The first title never counts as a change. An artist difference counts only when both
        // readings carry an artist.
        var songChanged = lastTitle is not null
            && (!sameTitle
                || (lastArtist is not null && artist is not null
                    && !string.Equals(artist, lastArtist, StringComparison.OrdinalIgnoreCase)));

        lastTitle = title;
        // A repeat of the same title with no artist keeps the stored artist.
        if (!sameTitle || artist is not null)
        {
            lastArtist = artist;
        }

        return songChanged;
    }
}
