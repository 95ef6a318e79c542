namespace RadioPresets;

/// <summary>A selectable Windows playback endpoint.</summary>
internal sealed record AudioOutput(string? Id, string Name);
