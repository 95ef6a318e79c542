/*
 * Lists a station's recordings newest first with start times converted to local time, and lets the
 * user open one with the button or by double-clicking a row. Opening checks that the selected
 * row's file still exists; if so, RecordingPath is set and DialogResult becomes true, which closes
 * a window shown with ShowDialog; if not, a message is shown and the window stays open.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RadioPresets;

public partial class RecordingsWindow : Window
{
    internal string? RecordingPath { get; private set; }

    internal RecordingsWindow(Window owner, Town town, Preset station)
    {
        InitializeComponent();
        Owner = owner;
        StationHeading.Text = station.Name;
        StationDetails.Text = $"{town.Name}  ·  {station.FrequencyLabel}";

        var rows = station.Recordings
            .OrderByDescending(entry => entry.StartedAt)
            .Select(entry => new RecordingRow(entry.Path, entry.StartedAt.ToLocalTime()))
            .ToList();
        HistoryList.ItemsSource = rows;
        // The empty-list message appears only when the station has no recordings.
        EmptyMessage.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private sealed record RecordingRow(string Path, DateTimeOffset LocalStart)
    {
        /// <summary>
        /// The month name follows the current culture; the time uses a 24-hour clock.
        /// </summary>
        public string Date => LocalStart.ToString("dd MMM yyyy");

        public string Time => LocalStart.ToString("HH:mm:ss");

        public string FileName => System.IO.Path.GetFileName(Path);
    }

    private void History_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Open stays disabled until a row is selected.
        OpenButton.IsEnabled = HistoryList.SelectedItem is not null;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        OpenRecording();
    }

    private void History_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only act when the click landed on a row rather than the list's empty space.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(HistoryList, source) is ListBoxItem)
        {
            OpenRecording();
        }
    }

    private void OpenRecording()
    {
        if (HistoryList.SelectedItem is not RecordingRow row)
        {
            return;
        }
        OpenPath(row.Path);
    }

    private void OpenPath(string path)
    {
        // The file may have been moved or deleted since it was listed, so it is checked before the
        // path is handed back.
        if (!File.Exists(path))
        {
            MessageBox.Show(
                this,
                $"Could not find this recording.\n\n{path}",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Set before DialogResult so the caller can read it once the dialog returns.
        RecordingPath = path;
        DialogResult = true;
    }
}
