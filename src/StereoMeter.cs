/*
 * Renders a two-channel level meter from linear amplitudes passed to Update, which converts each
 * to decibels, applies fall-off and peak-hold ballistics to per-channel state, and invalidates the
 * control so OnRender redraws. Reset returns both channels to the -60 dB floor and clears the hold
 * counters. OnRender maps -60..0 dB linearly onto the bar height, painting green below -3 dB and
 * red above it, then adds a peak line and a labelled scale.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RadioPresets;

/// <summary>
/// Two independent peak meters. Smoothed bars and hold markers use peak ballistics, so it
/// resembles a mechanical PPM rather than a sample-by-sample waveform.
/// </summary>
public sealed class StereoMeter : FrameworkElement
{
    private static readonly Brush Frame = Paint("#151715");
    private static readonly Brush Track = Paint("#252A26");
    private static readonly Brush RedZone = Paint("#542925");
    private static readonly Brush Text = Paint("#BFB8A9");
    private static readonly Brush Green = new LinearGradientBrush(Color.FromRgb(140, 192, 62), Color.FromRgb(24, 114, 63), 90);
    private static readonly Brush Red = Paint("#F05446");
    private static readonly Pen Scale = new(Paint("#4B4F45"), .75);
    private static readonly Pen Peak = new(Paint("#E0D9C6"), 1);
    private static readonly int[] Marks = [0, -6, -12, -20, -30, -40, -50, -60];

    /// <summary>
    /// Index 0 is left and 1 is right; -60 dB is the floor both arrays start at and reset to.
    /// </summary>
    private readonly double[] levels = { -60, -60 };
    private readonly double[] peaks = { -60, -60 };
    /// <summary>
    /// Counts the Update calls left before a held peak marker starts to fall.
    /// </summary>
    private readonly int[] hold = new int[2];

    internal void Update(float left, float right)
    {
        UpdateChannel(0, left);
        UpdateChannel(1, right);
        InvalidateVisual();
    }

    internal void Reset()
    {
        Array.Fill(levels, -60);
        Array.Fill(peaks, -60);
        Array.Clear(hold);
        InvalidateVisual();
    }

    private void UpdateChannel(int channel, float amplitude)
    {
        // An amplitude of 0.5 gives about -6 dB; anything at or below 0.001 becomes -60, and
        // anything above 1 clamps to 0.
        var db = Math.Clamp(20 * Math.Log10(Math.Max(.001, amplitude)), -60, 0);
        // The bar jumps up at once but falls at most 2.2 dB per update, so from -10 a silent input
        // reads -12.2.
        levels[channel] = Math.Max(db, levels[channel] - 2.2);

        if (levels[channel] >= peaks[channel])
        {
            peaks[channel] = levels[channel];
            hold[channel] = 15;
        }
        else if (hold[channel] > 0)
        {
            hold[channel]--;
        }
        else
        {
            // The marker falls 1.3 dB per update but never below the current bar.
            peaks[channel] = Math.Max(levels[channel], peaks[channel] - 1.3);
        }
    }

    protected override void OnRender(DrawingContext draw)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Below this size the bar and scale margins do not fit, so nothing is drawn.
        if (width < 75 || height < 75) return;

        const double Top = 14;
        var bottom = height - 20;
        // Maps 0 dB to Top and -60 dB to bottom; with height 200, bottom is 180 and Y(-3) is about
        // 22.3.
        double Y(double db) => Top - db * (bottom - Top) / 60;
        var barWidth = (width - 38) / 2;
        var headroom = Y(-3);

        draw.DrawRoundedRectangle(Frame, Scale, new Rect(.5, .5, width - 1, height - 1), 5, 5);
        for (var channel = 0; channel < 2; channel++)
        {
            // Bars start after the 28-pixel scale column and sit 4 pixels apart.
            var x = 28 + channel * (barWidth + 4);
            var y = Y(levels[channel]);
            draw.DrawRectangle(Track, null, new Rect(x, Top, barWidth, bottom - Top));
            draw.DrawRectangle(RedZone, null, new Rect(x, Top, barWidth, headroom - Top));
            // Green covers only the part below the -3 dB line; any level above it is drawn in red.
            var start = Math.Max(y, headroom);
            if (start < bottom) draw.DrawRectangle(Green, null, new Rect(x, start, barWidth, bottom - start));
            if (y < headroom) draw.DrawRectangle(Red, null, new Rect(x, y, barWidth, headroom - y));
            if (peaks[channel] > -60)
            {
                var peakY = Y(peaks[channel]);
                draw.DrawLine(Peak, new Point(x, peakY), new Point(x + barWidth, peakY));
            }
            Label(draw, channel == 0 ? "L" : "R", x + barWidth / 2, bottom + 3, true);
        }

        foreach (var db in Marks)
        {
            var y = Y(db);
            draw.DrawLine(Scale, new Point(26, y), new Point(width - 5, y));
            Label(draw, db == -60 ? "−∞" : db.ToString(CultureInfo.InvariantCulture), 22, y - 6, false);
        }
    }

    private void Label(DrawingContext draw, string value, double x, double y, bool centered)
    {
        var text = new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 10, Text, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centered text shifts left by half its width, otherwise by its full width so scale labels
        // end at x.
        draw.DrawText(text, new Point(x - text.Width / (centered ? 2 : 1), y));
    }

    private static Brush Paint(string value)
    {
        return (Brush)new BrushConverter().ConvertFromInvariantString(value)!;
    }
}
