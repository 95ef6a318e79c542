/*
 * Plays an internet radio stream or local file by running ffmpeg as a child process that decodes
 * the input to 48 kHz 16-bit stereo PCM on its standard output. FillBuffer copies that PCM into an
 * NAudio buffer and any active recording, PlayOutput waits for its ready signal and drives a
 * WASAPI device, and ReadDecoderLog parses standard error for errors and HLS playlist and segment
 * addresses. The three tasks share the volatile hls and inputEnded flags, and the audio thread
 * publishes peak levels that TakePeaks collects. RunAsync starts playback once; Stop cancels it.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RadioPresets;

internal sealed class StreamPlayback(string url, string? deviceId, int initialVolume, Action<StreamPlayback> onPlaying, bool expectHls = false, Action<StreamPlayback, bool, string>? onStreamPart = null, Action<StreamPlayback, string>? onRecordingError = null, bool localFile = false)
{
    /// <summary>
    /// Must match the ffmpeg output arguments (-ac 2 -ar 48000 -f s16le), because the buffer, the
    /// recording file and the rebuffer byte maths all read the raw pipe bytes in this layout.
    /// </summary>
    private static readonly WaveFormat PcmFormat = new(48_000, 16, 2);
    private readonly CancellationTokenSource cancellation = new();
    private readonly object recordingLock = new();
    private readonly string address = url;
    private readonly string? selectedOutput = deviceId;
    private readonly Action<StreamPlayback> started = onPlaying;
    private readonly Action<StreamPlayback, bool, string>? streamPartChanged = onStreamPart;
    private readonly Action<StreamPlayback, string>? recordingFailed = onRecordingError;
    private readonly bool isFile = localFile;
    private StreamRecording? recording;
    /// <summary>
    /// Never set for local files. A URL ending in .m3u8 or .m3u starts it as true, and
    /// ReadDecoderLog can switch it on later; CreateDecoder only sees the value at construction
    /// time.
    /// </summary>
    private volatile bool hls = !localFile && (expectHls || IsPlaylist(url));
    private volatile bool inputEnded;
    /// <summary>
    /// Volume 0 to 100 maps to a linear multiplier, so 75 becomes 0.75; the audio thread reads it
    /// on every Read call.
    /// </summary>
    private volatile float gain = initialVolume / 100f;
    private float leftPeak, rightPeak;

    /// <summary>
    /// Swaps each peak for zero atomically, so a level raised by the audio thread is reported by
    /// exactly one call.
    /// </summary>
    internal (float Left, float Right) TakePeaks() =>
        (Interlocked.Exchange(ref leftPeak, 0), Interlocked.Exchange(ref rightPeak, 0));

    /// <summary>
    /// Lock-free maximum: returns as soon as the stored value is already at least as large,
    /// otherwise retries the compare-exchange. With 0.4 stored and 0.7 offered, it stores 0.7; if
    /// TakePeaks resets to 0 in between, the exchange fails, 0 is re-read and 0.7 is stored on the
    /// next pass.
    /// </summary>
    private static void RaisePeak(ref float peak, float value)
    {
        float seen;
        do
        {
            seen = Volatile.Read(ref peak);
            if (seen >= value) return;
        }
        while (Interlocked.CompareExchange(ref peak, value, seen) != seen);
    }

    /// <summary>
    /// The first entry, with a null ID, stands for the default device, which PlayOutput also uses
    /// when selectedOutput is null; the active render devices follow, sorted by friendly name
    /// ignoring case.
    /// </summary>
    internal static AudioOutput[] GetOutputs()
    {
        using var enumerator = new MMDeviceEnumerator();
        var outputs = new List<AudioOutput> { new(null, "Windows default") };
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (device) outputs.Add(new AudioOutput(device.ID, device.FriendlyName));
        var ordered = new List<AudioOutput> { outputs[0] };
        ordered.AddRange(outputs.Skip(1).OrderBy(output => output.Name, StringComparer.CurrentCultureIgnoreCase));
        return [.. ordered];
    }

    internal int Volume { set => gain = value / 100f; }

    internal bool IsRecording { get { lock (recordingLock) return recording is not null; } }

    /// <summary>
    /// Only one recording may exist at a time; returns the new WAV path.
    /// </summary>
    internal string StartRecording(string folder, string town, Preset preset)
    {
        lock (recordingLock)
        {
            if (recording is not null) throw new InvalidOperationException("A recording is already in progress.");
            recording = new StreamRecording(folder, town, preset, PcmFormat);
            return recording.Path;
        }
    }

    /// <summary>
    /// The field is cleared before Dispose, so the recording is detached even if closing the file
    /// throws. Returns null when nothing was recording.
    /// </summary>
    internal string? StopRecording()
    {
        lock (recordingLock)
        {
            var finished = recording;
            recording = null;
            if (finished is null) return null;
            finished.Dispose();
            return finished.Path;
        }
    }

    /// <summary>
    /// Runs on the pump task. A write failure stops the recording (the lock is re-entrant, so
    /// StopRecording can take it again), and the callback runs only after the lock is released.
    /// </summary>
    private void RecordSamples(byte[] data, int count)
    {
        string? failure = null;
        lock (recordingLock)
        {
            if (recording is null) return;
            try { recording.Write(data, count); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                failure = e.Message;
                try { StopRecording(); }
                catch (Exception stopFailure) when (stopFailure is IOException or UnauthorizedAccessException) { failure += " " + stopFailure.Message; }
            }
        }
        if (failure is not null) recordingFailed?.Invoke(this, failure);
    }

    internal Task RunAsync() => Task.Run(PlayAsync);

    internal void Stop() => cancellation.Cancel();

    internal void Dispose() => cancellation.Dispose();

    /// <summary>
    /// Starts ffmpeg, then runs the log reader, the buffer pump and the output task together over
    /// the one shared buffer.
    /// </summary>
    private async Task PlayAsync()
    {
        // FillBuffer caps the buffered audio at 6 seconds for HLS and 480 ms otherwise, so this
        // 8-second capacity is never reached.
        var buffer = new BufferedWaveProvider(PcmFormat) { BufferDuration = TimeSpan.FromSeconds(8) };
        // Rebuffering with silence is enabled only for HLS while ffmpeg is still producing data.
        var samples = new GainProvider(buffer.ToSampleProvider(), buffer, this, () => hls && !inputEnded);
        using var decoder = CreateDecoder();
        StartFfmpeg(decoder);
        // A separate linked source lets the finally block stop the pump and output without
        // cancelling the caller-visible token.
        using var reads = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        // Asynchronous continuations keep PlayOutput's device setup from running inline on the
        // pump's thread when ready is set.
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = ReadDecoderLog(decoder.StandardError);
        var pump = FillBuffer(decoder.StandardOutput.BaseStream, buffer, ready, reads.Token);
        var output = PlayOutput(buffer, samples, ready.Task, reads.Token);
        try
        {
            // The inner task's await raises the first failure at once, such as a device error,
            // without waiting for the other task to finish.
            await await Task.WhenAny(pump, output).ConfigureAwait(false);
            await Task.WhenAll(pump, output).ConfigureAwait(false);
            await decoder.WaitForExitAsync(cancellation.Token).ConfigureAwait(false);
            var decoderError = await errors.ConfigureAwait(false);
            // A non-zero exit reports the last error or fatal log line, or a generic message if
            // there was none.
            if (decoder.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(decoderError) ? "FFmpeg could not read the stream." : decoderError);
        }
        finally
        {
            await reads.CancelAsync().ConfigureAwait(false);
            // The process may already have exited between the check and Kill, which throws
            // InvalidOperationException.
            try { if (!decoder.HasExited) decoder.Kill(); }
            catch (InvalidOperationException) { }
            // Faults and cancellations here come from the teardown, or were already raised above,
            // so they are ignored.
            try { await Task.WhenAll(pump, output).ConfigureAwait(false); }
            catch when (pump.IsCanceled || pump.IsFaulted || output.IsCanceled || output.IsFaulted) { }
            await errors.ConfigureAwait(false);
        }
    }

    private async Task PlayOutput(BufferedWaveProvider buffer, ISampleProvider samples, Task<bool> ready, CancellationToken token)
    {
        // False means the input ended with nothing buffered, so no device is opened.
        if (!await ready.WaitAsync(token).ConfigureAwait(false)) return;
        using var enumerator = new MMDeviceEnumerator();
        using var device = selectedOutput is null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(selectedOutput);
        if (device.State != DeviceState.Active) throw new InvalidOperationException("The selected audio output is unavailable. Choose another output.");
        // Shared mode with event-driven callbacks and a 120 ms latency.
        using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 120);
        var stopped = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        output.PlaybackStopped += (_, e) => stopped.TrySetResult(e.Exception);
        output.Init(samples.ToWaveProvider());
        output.Play();
        started(this);
        // Polls every 30 ms until the input has ended and the buffer is drained, or until the
        // device stops on its own.
        while (!(inputEnded && buffer.BufferedBytes == 0) && !stopped.Task.IsCompleted)
            await Task.Delay(30, token).ConfigureAwait(false);
        if (stopped.Task.IsCompleted)
            throw new InvalidOperationException("The audio output stopped. Check the selected device.", await stopped.Task.ConfigureAwait(false));
        // Gives the device's 120 ms of queued audio time to play out before the output is
        // disposed.
        await Task.Delay(150, token).ConfigureAwait(false);
    }

    private async Task FillBuffer(Stream input, BufferedWaveProvider buffer, TaskCompletionSource<bool> ready, CancellationToken token)
    {
        var block = new byte[8192];
        const double preloadSeconds = 3;
        TimeSpan target = TimeSpan.FromSeconds(preloadSeconds);
        while (true)
        {
            // Backpressure: while the buffer is above the limit, no pipe data is read, so ffmpeg
            // blocks on its output.
            if (buffer.BufferedDuration > TimeSpan.FromMilliseconds(hls ? 6000 : 480))
            {
                await Task.Delay(30, token).ConfigureAwait(false);
                continue;
            }
            // Waits for a full 8192-byte block and returns fewer bytes only at end of stream,
            // where 0 means the pipe is closed.
            int read = await input.ReadAtLeastAsync(block, block.Length, false, token).ConfigureAwait(false);
            if (read == 0) break;
            // Trims to whole frames of 4 bytes; since 8192 is a multiple of 4, only a final short
            // read can lose bytes, for example 8190 becomes 8188.
            int usable = read - read % buffer.WaveFormat.BlockAlign;
            RecordSamples(block, usable);
            buffer.AddSamples(block, 0, usable);
            // HLS waits for 3 seconds of preload before signalling ready; other inputs signal
            // after the first block.
            if (hls && buffer.BufferedDuration < target) continue;
            ready.TrySetResult(true);
        }
        inputEnded = true;
        ready.TrySetResult(buffer.BufferedBytes > 0);
    }

    private sealed class GainProvider(ISampleProvider source, BufferedWaveProvider buffer, StreamPlayback player, Func<bool> shouldRebuffer) : ISampleProvider
    {
        private bool rebuffering;
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] output, int offset, int count)
        {
            if (shouldRebuffer())
            {
                // Each float sample comes from 2 bytes of 16-bit PCM, so 1920 requested floats
                // need 3840 buffered bytes.
                int needed = count * 2;
                if (buffer.BufferedBytes < needed) rebuffering = true;
                // Hysteresis: once short of data, it plays silence until 2 seconds are buffered,
                // rather than stuttering on every small refill.
                if (rebuffering && buffer.BufferedDuration < TimeSpan.FromSeconds(2))
                {
                    Array.Clear(output, offset, count);
                    return count;
                }
            }
            rebuffering = false;
            int read = source.Read(output, offset, count);
            var multiplier = player.gain;
            float left = 0, right = 0;
            // Walks interleaved left and right pairs; peaks are taken after gain, so meters show
            // the volume-scaled level.
            for (int i = offset; i < offset + read; i += 2)
            {
                output[i] *= multiplier;
                output[i + 1] *= multiplier;
                left = Math.Max(left, Math.Abs(output[i]));
                right = Math.Max(right, Math.Abs(output[i + 1]));
            }
            RaisePeak(ref player.leftPeak, left);
            RaisePeak(ref player.rightPeak, right);
            return read;
        }
    }

    /// <summary>
    /// Prefers ffmpeg.exe next to the application, otherwise leaves the lookup to the system search
    /// path.
    /// </summary>
    private static ProcessStartInfo FfmpegStartInfo()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        return new ProcessStartInfo { FileName = File.Exists(bundled) ? bundled : "ffmpeg.exe", UseShellExecute = false, CreateNoWindow = true };
    }

    private static void StartFfmpeg(Process process)
    {
        // Win32 errors 2 and 3 are file and path not found; other start failures propagate
        // unchanged.
        try { process.Start(); }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode is 2 or 3)
        { throw new InvalidOperationException("FFmpeg was not found. Put ffmpeg.exe on PATH or beside Radio Presets.exe.", e); }
    }

    private Process CreateDecoder()
    {
        var info = FfmpegStartInfo();
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        // The level+verbose log level prefixes each line with its level, such as [error] or
        // [info], which ReadDecoderLog matches on.
        foreach (string argument in new[] { "-hide_banner", "-loglevel", "level+verbose", "-nostats", "-nostdin" })
            info.ArgumentList.Add(argument);
        // Network options apply only to URLs; -rw_timeout is in microseconds, so 15000000 is 15
        // seconds.
        if (!isFile)
            foreach (string argument in new[] { "-user_agent", "RadioPresets/1.0", "-rw_timeout", "15000000", "-reconnect", "1", "-reconnect_streamed", "1", "-reconnect_on_network_error", "1", "-reconnect_delay_max", "4" })
                info.ArgumentList.Add(argument);
        if (hls)
        {
            info.ArgumentList.Add("-seg_max_retry"); info.ArgumentList.Add("3");
        }
        // Keeps only the first audio stream and converts it to the format PcmFormat describes,
        // written to standard output.
        foreach (string argument in new[] { "-i", address, "-map", "0:a:0", "-vn", "-ac", "2", "-ar", "48000", "-f", "s16le", "pipe:1" })
            info.ArgumentList.Add(argument);
        return new Process { StartInfo = info };
    }

    /// <summary>
    /// Reads standard error until it closes and returns the last error or fatal line. Lines from
    /// the HLS demuxer that open a playlist or request a segment yield an http or https address;
    /// each is reported with true for a playlist and false for a segment, only when it differs from
    /// the previous one of its kind.
    /// </summary>
    private async Task<string?> ReadDecoderLog(StreamReader log)
    {
        string? error = null, lastPlaylist = null, lastSegment = null;
        while (await log.ReadLineAsync().ConfigureAwait(false) is { } entry)
        {
            if (entry.Contains("[error]", StringComparison.Ordinal) || entry.Contains("[fatal]", StringComparison.Ordinal)) error = entry;
            if (entry.Contains("Input #0, hls,", StringComparison.Ordinal)) hls = true;
            if (!entry.StartsWith("[hls @", StringComparison.Ordinal)
                && !entry.StartsWith("[in#0/hls @", StringComparison.Ordinal)
                && !(entry.StartsWith("[in#0 @", StringComparison.Ordinal)
                     && (entry.Contains("[info] Opening '", StringComparison.Ordinal)
                         || entry.Contains("HLS request for url '", StringComparison.Ordinal)))) continue;
            int linked = entry.IndexOf("HLS request for url '", StringComparison.Ordinal);
            bool isSegment = linked >= 0;
            string marker = isSegment ? "HLS request for url '" : "Opening '";
            if (!isSegment) linked = entry.IndexOf("Opening '", StringComparison.Ordinal);
            string suffix = isSegment ? "', offset " : "' for reading";
            int end = entry.LastIndexOf(suffix, StringComparison.Ordinal);
            // Skips lines where the closing quote marker is missing or the quoted address is
            // empty.
            if (linked < 0 || end <= linked + marker.Length) continue;
            hls = true;
            string linkedText = entry[(linked + marker.Length)..end];
            if (!Uri.TryCreate(linkedText, UriKind.Absolute, out var linkedAddress)
                || linkedAddress.Scheme is not ("http" or "https")) continue;
            if (!isSegment && IsPlaylist(linkedText))
            {
                if (lastPlaylist != linkedText)
                {
                    lastPlaylist = linkedText;
                    streamPartChanged?.Invoke(this, true, linkedText);
                }
            }
            else if (isSegment && lastSegment != linkedText)
            {
                lastSegment = linkedText;
                streamPartChanged?.Invoke(this, false, linkedText);
            }
        }
        return error;
    }

    /// <summary>
    /// Tests only the URI path, so a query string does not hide the extension; strings that are not
    /// absolute URIs return false.
    /// </summary>
    internal static bool IsPlaylist(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && (uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
            || uri.AbsolutePath.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase));
}

internal sealed partial class StreamRecording : IDisposable
{
    private readonly WaveFileWriter writer;

    /// <summary>
    /// A GUID in the name and FileMode.CreateNew keep an existing file from being overwritten;
    /// FileShare.Read lets other programs read the file while it is written.
    /// </summary>
    internal StreamRecording(string folder, string town, Preset preset, WaveFormat format)
    {
        Directory.CreateDirectory(folder);
        Path = System.IO.Path.Combine(folder, $"{FilePrefix(town, preset)}{Guid.NewGuid():N}.wav");
        var file = new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        try { writer = new WaveFileWriter(file, format); }
        catch { file.Dispose(); throw; }
    }

    /// <summary>
    /// Each run of characters other than letters, marks and digits becomes one hyphen, so "St.
    /// John's" becomes "St-John-s". An empty result falls back to "Town", and names are cut to 80
    /// characters. Only the band "AM" uses kHz.
    /// </summary>
    internal static string FilePrefix(string town, Preset preset)
    {
        string safeTown = FileNameSeparators().Replace(town, "-").Trim('-');
        if (safeTown.Length == 0) safeTown = "Town";
        if (safeTown.Length > 80) safeTown = safeTown[..80].TrimEnd('-');
        string unit = preset.Band == "AM" ? "kHz" : "MHz";
        return $"{safeTown}-{preset.FrequencyText}{unit}-";
    }

    internal string Path { get; }
    /// <summary>
    /// Callers pass only whole frames, as FillBuffer trims each block first.
    /// </summary>
    internal void Write(byte[] data, int count) => writer.Write(data, 0, count);
    public void Dispose() => writer.Dispose();

    [GeneratedRegex(@"[^\p{L}\p{M}\p{Nd}]+")]
    private static partial Regex FileNameSeparators();
}
