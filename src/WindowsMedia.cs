using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RadioPresets;

internal static class WindowsMedia
{
    /// <summary>
    /// Keeps the centred square of the image, frozen so that it can be made off the UI thread.
    /// Data that is not a readable image gives null.
    /// </summary>
    internal static BitmapSource? DecodeCenteredSquare(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            var image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var side = Math.Min(image.PixelWidth, image.PixelHeight);
            var square = new CroppedBitmap(image, new Int32Rect((image.PixelWidth - side) / 2, (image.PixelHeight - side) / 2, side, side));
            square.Freeze();
            return square;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException)
        {
            return null;
        }
    }
}
