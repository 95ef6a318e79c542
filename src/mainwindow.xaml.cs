/*
 * Runs the radio window. It loads the towns from a JSON file into the town and preset pickers, and
 * plays the selected preset's stream or one of its recordings through a StreamPlayback. It saves
 * the towns again whenever an import, a kept recording or a found recording changes them. Only one
 * playback is current: Play sets playback, playingTown, playingPreset and playingFile together,
 * and EndPlayback clears only playback. Callbacks and the metadata loop act only while their
 * source is still current. While a live stream plays, a loop refreshes the station, track and
 * artwork every 15 seconds and splits an active recording when the song changes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace RadioPresets;

public partial class MainWindow : Window
{
    /// <summary>
    /// The file sits in local application data under "Radio Presets"; TownStore.Save creates the
    /// folder when it is missing.
    /// </summary>
    private static readonly string TownsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Radio Presets", "towns.json");
    /// <summary>
    /// New recordings are written here, and Recordings_Click searches this folder first for
    /// recordings that are not yet listed.
    /// </summary>
    private static readonly string RecordingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Radio Presets");

    private readonly ObservableCollection<Town> towns;
    /// <summary>
    /// Play starts this timer and EndPlayback stops it, so it ticks only while something plays;
    /// each 50 ms tick passes the latest peaks to the meter.
    /// </summary>
    private readonly DispatcherTimer meterTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private StreamPlayback? playback;
    private Town? playingTown;
    private Preset? playingPreset;
    private string? playingFile;
    /// <summary>
    /// Cancels the now-playing loop of the current live stream. It is null while a recording file
    /// plays or nothing plays.
    /// </summary>
    private CancellationTokenSource? metadata;
    /// <summary>
    /// Artwork URL now on screen, so a poll downloads an image only when the URL differs.
    /// EndPlayback resets it, so the next playback fetches its artwork again.
    /// </summary>
    private string? shownImage;
    /// <summary>
    /// Set just before each StartRecording and stored with the path in KeepRecording, so each split
    /// file gets its own start time.
    /// </summary>
    private DateTimeOffset recordingStarted;

    public MainWindow()
    {
        InitializeComponent();
        // A missing towns file loads as an empty list, and then no town is selected.
        towns = new(TownStore.Load(TownsFile));
        TownPicker.ItemsSource = towns;
        TownPicker.SelectedIndex = towns.Count > 0 ? 0 : -1;
        OutputPicker.ItemsSource = StreamPlayback.GetOutputs();
        OutputPicker.SelectedIndex = 0;
        meterTimer.Tick += (_, _) =>
        {
            // Skips a tick that arrives after the current playback has been cleared.
            if (playback is null) return;
            var (left, right) = playback.TakePeaks();
            Meter.Update(left, right);
        };
        // Closing the window ends playback through the same path as Stop, so an active recording
        // is kept and saved.
        Closed += (_, _) => EndPlayback();
    }

    private void SaveTowns() => TownStore.Save(TownsFile, towns);

    private void ShowMessage(string message) =>
        MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);

    private void Town_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no town selected this sets the preset list's source to null, which empties it.
        PresetList.ItemsSource = (TownPicker.SelectedItem as Town)?.Presets;
    }

    private void Preset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var preset = PresetList.SelectedItem as Preset;
        Tuner.Preset = preset;
        // A null preset or any band other than "AM" sets the tuner to FM.
        Tuner.IsAm = preset?.Band == "AM";
        PlaceMetadata();
    }

    private void Tuner_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceMetadata();

    private void PlaceMetadata()
    {
        // The panel's margin depends on the artwork width, so this runs after a preset change, a
        // tuner resize and every artwork change.
        MetadataPanel.Margin = Tuner.MetadataMargin(Tuner.ArtworkWidth);
        Tuner.InvalidateVisual();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Town files (*.json)|*.json|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        Town imported;
        try
        {
            imported = TownTransfer.Import(dialog.FileName);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
        {
            ShowMessage(ex.Message);
            return;
        }
        // Names match ignoring case, so an import named "WELLINGTON" merges into an existing
        // "Wellington". Presets is a plain List that sends no change notice, so the bound preset
        // list must be refreshed by hand to show the added presets.
        if (towns.FirstOrDefault(town => string.Equals(town.Name, imported.Name, StringComparison.OrdinalIgnoreCase)) is { } existing)
        {
            var added = TownTransfer.Merge(existing, imported);
            Status.Text = $"{added} presets added to {existing.Name}.";
            TownPicker.SelectedItem = existing;
            PresetList.Items.Refresh();
        }
        else
        {
            towns.Add(imported);
            TownPicker.SelectedItem = imported;
        }
        SaveTowns();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (TownPicker.SelectedItem is not Town town) return;
        var dialog = new SaveFileDialog { Filter = "Town files (*.json)|*.json", DefaultExt = ".json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            TownTransfer.Export(dialog.FileName, town);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMessage(ex.Message);
        }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Playing needs both a town and a preset selected; a null file means the preset's stream
        // URL is played.
        if (TownPicker.SelectedItem is Town town && PresetList.SelectedItem is Preset preset) Play(town, preset, null);
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => EndPlayback();

    /// <summary>Plays the preset's stream, or one of its recordings when a file is given.</summary>
    private async void Play(Town town, Preset preset, string? file)
    {
        // Ends any earlier playback first, so its stream stops and its recording is kept under its
        // own preset before the fields point to the new one.
        EndPlayback();
        // The output id is null when no AudioOutput is selected, and a given file is played as a
        // local file instead of the URL.
        var current = new StreamPlayback(file ?? preset.Url, (OutputPicker.SelectedItem as AudioOutput)?.Id,
            (int)VolumeSlider.Value, OnPlaying, preset.StreamType is "HLS", OnStreamPart, OnRecordingError,
            localFile: file is not null);
        (playback, playingTown, playingPreset, playingFile) = (current, town, preset, file);
        RecordToggle.IsEnabled = true;
        Status.Text = $"Connecting to {preset.Name}…";
        meterTimer.Start();
        // Now-playing metadata is read only for live streams; a recording file shows none.
        if (file is null)
        {
            metadata = new CancellationTokenSource();
            // The loop is not awaited; it runs beside RunAsync until EndPlayback cancels its
            // token.
            _ = ShowNowPlaying(current, preset, metadata.Token);
        }
        string? failure = null;
        try
        {
            // Awaits the whole playback. Cancellation ends it silently, and any other exception
            // becomes the failure message.
            await current.RunAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            failure = ex.Message;
        }
        // If Stop, another Play or an output change has already replaced this playback,
        // EndPlayback has already run for it and its failure is not shown. For example, after an
        // output switch the old call finds playback pointing at the new instance and only
        // disposes.
        if (playback == current)
        {
            EndPlayback();
            if (failure is not null)
            {
                Status.Text = failure;
                ShowMessage(failure);
            }
        }
        // Every playback is disposed here once its run is over, whether or not it is still
        // current.
        current.Dispose();
    }

    /// <summary>Stops the current playback, keeps its recording and clears what it showed.</summary>
    private void EndPlayback()
    {
        // Nothing is done when no playback is current, so repeated Stop clicks and closing after
        // Stop change nothing.
        if (playback is not { } current) return;
        // Cleared before Stop, so callbacks that arrive later and the awaiting Play call see
        // another source and skip their work.
        playback = null;
        current.Stop();
        metadata?.Cancel();
        metadata = null;
        // playingPreset is set together with playback in Play, so it is not null here.
        KeepRecording(current, playingPreset!);
        RecordToggle.IsChecked = false;
        RecordToggle.IsEnabled = false;
        meterTimer.Stop();
        Meter.Reset();
        StationName.Text = TrackText.Text = StreamPart.Text = "";
        Artwork.Source = null;
        shownImage = null;
        // A zero artwork width followed by PlaceMetadata moves the panel back to its position
        // without artwork.
        Tuner.ArtworkWidth = 0;
        PlaceMetadata();
        Status.Text = "Stopped.";
    }

    /// <summary>
    /// The callback can come from a non-UI thread, so the work is sent to the dispatcher and checks
    /// that its source is still current.
    /// </summary>
    private void OnPlaying(StreamPlayback source) => Dispatcher.InvokeAsync(() =>
    {
        if (playback == source) Status.Text = $"Playing {playingPreset!.Name}";
    });

    private void OnStreamPart(StreamPlayback source, bool playlist, string address) => Dispatcher.InvokeAsync(() =>
    {
        if (playback == source) StreamPart.Text = (playlist ? "Playlist: " : "Segment: ") + address;
    });

    private void OnRecordingError(StreamPlayback source, string message) => Dispatcher.InvokeAsync(() =>
    {
        if (playback != source) return;
        RecordToggle.IsChecked = false;
        ShowMessage(message);
    });

    private void Output_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The device is fixed per playback, so a playing preset restarts on the new output.
        if (playback is not null) Play(playingTown!, playingPreset!, playingFile);
    }

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Volume is changed on the running playback, while an output change restarts it.
        if (playback is not null) playback.Volume = (int)e.NewValue;
    }

    private void Record_Click(object sender, RoutedEventArgs e)
    {
        if (playback is not { } current) return;
        // IsChecked already holds the state after the click, so a checked toggle means start and
        // an unchecked toggle means stop.
        if (RecordToggle.IsChecked == true) StartRecording(current);
        else KeepRecording(current, playingPreset!);
    }

    private void StartRecording(StreamPlayback current)
    {
        try
        {
            // If StartRecording throws, the toggle is unchecked, so no recording is later kept
            // with this time.
            recordingStarted = DateTimeOffset.Now;
            current.StartRecording(RecordingsFolder, playingTown!.Name, playingPreset!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RecordToggle.IsChecked = false;
            ShowMessage(ex.Message);
        }
    }

    private void KeepRecording(StreamPlayback current, Preset preset)
    {
        try
        {
            // StopRecording gives null when nothing is recording, so calling this from EndPlayback
            // without a recording adds nothing.
            if (current.StopRecording() is not { } path) return;
            preset.Recordings.Add(new RecordingEntry(path, recordingStarted));
            // Each kept recording saves the whole towns file at once.
            SaveTowns();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMessage(ex.Message);
        }
    }

    /// <summary>
    /// Reads now-playing metadata at start and every 15 seconds until the token is cancelled, and
    /// splits the recording when the song changes.
    /// </summary>
    private async Task ShowNowPlaying(StreamPlayback current, Preset preset, CancellationToken token)
    {
        // A new detector for each stream, so the first title it sees does not count as a song
        // change.
        var songs = new SongChangeDetector();
        try
        {
            while (true)
            {
                var track = await ReadNowPlaying(preset, token);
                // Every poll is observed, even while not recording, so the detector always knows
                // the current song; the file is split only when a recording is running, by keeping
                // the current file and starting a new one.
                if (songs.Observe(track) && current.IsRecording)
                {
                    KeepRecording(current, preset);
                    StartRecording(current);
                }
                // Cancelling the token makes this delay throw, which ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(15), token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Asks each source that the preset names. A failed request leaves what is shown and gives no
    /// track; a failed artwork request leaves only the artwork shown.
    /// </summary>
    private async Task<TrackMetadata?> ReadNowPlaying(Preset preset, CancellationToken token)
    {
        StationMetadata? station = null;
        TrackMetadata? track = null;
        try
        {
            // Sources are read in order and later ones win: iHeart codes replace what Rova gave,
            // and a metadata URL replaces any earlier track.
            if (preset.RovaStation is { } rovaStation && preset.RovaRegion is { } rovaRegion)
                (station, track) = await RadioMetadata.GetRova(rovaStation, rovaRegion, token);
            if (preset.IHeartStationCode is { } stationCode) station = await RadioMetadata.GetIHeartStation(stationCode, token);
            if (preset.IHeartTrackCode is { } trackCode) track = await RadioMetadata.GetIHeartTrack(trackCode, token);
            if (preset.MetadataUrl is { } metadataUrl) track = await RadioMetadata.GetStreamTrack(metadataUrl, preset.Url, token);
        }
        catch (Exception ex) when (RequestFailed(ex, token))
        {
            // A failed request leaves the screen as it is and gives a null track, which the song
            // detector does not count as a change.
            return null;
        }
        // Requests may finish after the playback ended, so the UI is not touched once the token is
        // cancelled.
        token.ThrowIfCancellationRequested();
        StationName.Text = station?.Name ?? preset.Name;
        TrackText.Text = track?.DisplayText ?? "";
        // Track artwork is preferred over the station logo; when both are missing the URL is null
        // and the artwork is cleared.
        var imageUrl = track?.Artwork ?? station?.Logo;
        if (imageUrl != shownImage)
        {
            try
            {
                var image = await RadioMetadata.GetImage(imageUrl, token);
                token.ThrowIfCancellationRequested();
                // shownImage changes only after a successful download, so a failed image is tried
                // again on the next poll.
                shownImage = imageUrl;
                Artwork.Source = image;
                Tuner.ArtworkWidth = image is null ? 0 : Artwork.Width;
                PlaceMetadata();
            }
            catch (Exception ex) when (RequestFailed(ex, token))
            {
            }
        }
        return track;
    }

    /// <summary>An HTTP error, a body that is not JSON, or a timeout rather than the token's cancellation.</summary>
    private static bool RequestFailed(Exception ex, CancellationToken token) =>
        ex is HttpRequestException or JsonException || ex is TaskCanceledException && !token.IsCancellationRequested;

    private void Recordings_Click(object sender, RoutedEventArgs e)
    {
        if (TownPicker.SelectedItem is not Town town || PresetList.SelectedItem is not Preset preset) return;
        // Paths already listed are compared ignoring case, so they are not found again as new.
        var known = preset.Recordings.Select(entry => entry.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Searches the default recordings folder and then the folder of each listed recording.
        var folders = preset.Recordings.Select(entry => Path.GetDirectoryName(entry.Path)!).Prepend(RecordingsFolder);
        var found = RecordingHistory.Discover(StreamRecording.FilePrefix(town.Name, preset), folders, known);
        if (found.Count > 0)
        {
            preset.Recordings.AddRange(found);
            SaveTowns();
        }
        var window = new RecordingsWindow(this, town, preset);
        // The dialog gives a path only when a recording was chosen, and that path is played as a
        // local file under the same preset.
        if (window.ShowDialog() == true && window.RecordingPath is { } path) Play(town, preset, path);
    }
}
