/*
 * Draws a tuner face: a band label, a seven-segment frequency readout with its unit, and a dial
 * with ticks, labelled marks and a needle at the current preset. Preset, IsAm and ArtworkWidth are
 * plain properties, so setting them does not itself trigger a redraw. MetadataMargin uses the same
 * wide-layout test and digit scale as rendering, so neighbouring content lines up with the drawn
 * digits.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RadioPresets;

public sealed class TunerDisplay : FrameworkElement
{
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(255, 184, 65));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(65, 36, 13));
    /// <summary>
    /// The masks are indexed by digit 0–9. Per OnRender's coordinates, a is top, b upper right, c
    /// lower right, d bottom, e lower left, f upper left and g middle.
    /// </summary>
    private static readonly string[] Segments =
    [
        "abcdef", "bc", "abdeg", "abcdg", "bcfg",
        "acdfg", "acdefg", "abc", "abcdefg", "abcdfg"
    ];

    internal Preset? Preset { get; set; }
    internal bool IsAm { get; set; }
    internal Thickness MetadataMargin(double artworkWidth)
    {
        var wide = UseWideLayout(artworkWidth);
        // In wide layout, content starts 60 past the scaled digits at top 30. Otherwise it starts
        // at left 4 and top 80, below the digits. The right margin clears the artwork plus 18.
        return new Thickness(wide ? 54 + DigitWidth * DigitScale(true) + 60 : 4, wide ? 30 : 80, artworkWidth > 0 ? artworkWidth + 18 : 4, 0);
    }
    internal double ArtworkWidth { get; set; }

    private string Digits => Preset?.FrequencyText ?? "----";
    /// <summary>
    /// This is the unscaled run width: 54 per digit or dash and 15 per dot. For example, "98.1"
    /// measures 54+54+15+54 = 177.
    /// </summary>
    private double DigitWidth => Digits.Sum(character => character == '.' ? 15 : 54);

    /// <summary>
    /// Wide layout applies when at least 175 remains after the artwork, the 54 left offset, the
    /// scaled digits and a 60 gap.
    /// </summary>
    private bool UseWideLayout(double artworkWidth) =>
        ActualWidth - artworkWidth - 54 - DigitWidth * DigitScale(true) - 60 >= 175;

    /// <summary>
    /// The scale is (width−120)/300, floored at 0.3 and capped at 1.18 (wide) or 0.84 (narrow).
    /// Width 420 gives 1.0 wide or 0.84 narrow; width 200 gives 0.267, raised to 0.3.
    /// </summary>
    private double DigitScale(bool wide) => Math.Min(wide ? 1.18 : .84, Math.Max(.3, (ActualWidth - 120) / 300));

    protected override void OnRender(DrawingContext drawing)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // The element has not been laid out yet.
        if (width < 1 || height < 1)
        {
            return;
        }

        var scale = DigitScale(UseWideLayout(ArtworkWidth));
        Label(drawing, IsAm ? "AM" : "FM", 4, 16, 20, 60);
        // Segments are drawn in unscaled local coordinates under these transforms, and the two
        // Pops below remove them in reverse order.
        drawing.PushTransform(new TranslateTransform(54, 13));
        drawing.PushTransform(new ScaleTransform(scale, scale));
        var x = 0d;
        foreach (var character in Digits)
        {
            if (character == '.')
            {
                drawing.DrawEllipse(Amber, null, new Point(x + 5, 70), 4, 4);
                x += 15;
                continue;
            }

            // A dash lights only the middle segment.
            var mask = character == '-' ? "g" : Segments[character - '0'];
            Segment(drawing, mask.Contains('a'), x + 7, 0, 33, 7);
            Segment(drawing, mask.Contains('b'), x + 39, 7, 7, 27);
            Segment(drawing, mask.Contains('c'), x + 39, 41, 7, 27);
            Segment(drawing, mask.Contains('d'), x + 7, 68, 33, 7);
            Segment(drawing, mask.Contains('e'), x, 41, 7, 27);
            Segment(drawing, mask.Contains('f'), x, 7, 7, 27);
            Segment(drawing, mask.Contains('g'), x + 7, 34, 33, 7);
            x += 54;
        }
        drawing.Pop();
        drawing.Pop();
        // x is the unscaled run end, so it is scaled to place the unit label after the digits.
        var unitX = 54 + x * scale + 3;
        Label(drawing, IsAm ? "kHz" : "MHz", unitX, 54, 18, 60);

        var minimum = IsAm ? 531d : 87.5;
        var maximum = IsAm ? 1701 : 108;
        var marks = IsAm ? new[] { 531, 720, 900, 1107, 1305, 1503, 1701 } : new[] { 88, 92, 96, 100, 104, 108 };
        const double left = 20;
        var right = width - 20;
        var center = height - 36;
        var pen = new Pen(Amber, 1);
        drawing.DrawLine(pen, new Point(left, center), new Point(right, center));
        // 61 evenly spaced ticks are drawn whatever the band, and every third one is taller (10
        // versus 5).
        for (var tick = 0; tick <= 60; tick++)
        {
            var tickX = left + (right - left) * tick / 60;
            drawing.DrawLine(pen, new Point(tickX, center), new Point(tickX, center - (tick % 3 == 0 ? 10 : 5)));
        }
        foreach (var mark in marks)
        {
            // Marks are placed by linear mapping. With the dial spanning 20 to 420, FM 100 lands
            // at 20 + 400 × 12.5 / 20.5 ≈ 263.9. Each label is shifted 13 left and clamped at 0.
            var markX = left + (right - left) * (mark - minimum) / (maximum - minimum);
            Label(drawing, mark.ToString(CultureInfo.InvariantCulture), Math.Max(0, markX - 13), center + 5, 12, 40);
        }
        if (Preset is { } active)
        {
            // Clamping keeps the needle on the dial for a frequency outside the shown band's
            // range.
            var frequencyX = left + (right - left) * Math.Clamp(((double)active.Frequency - minimum) / (maximum - minimum), 0, 1);
            drawing.DrawRoundedRectangle(Amber, null, new Rect(frequencyX - 2, center - 21, 4, 28), 2, 2);
        }
    }

    private static void Segment(DrawingContext drawing, bool on, double x, double y, double width, double height)
    {
        drawing.DrawRoundedRectangle(on ? Amber : Dim, null, new Rect(x, y, width, height), 3, 3);
    }

    private void Label(DrawingContext drawing, string value, double x, double y, double size, double maxWidth)
    {
        // The label is limited to one line, trimmed with an ellipsis at maxWidth, and sized for
        // the element's current DPI.
        var text = new FormattedText(
            value,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            size,
            Amber,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        drawing.DrawText(text, new Point(x, y));
    }
}
