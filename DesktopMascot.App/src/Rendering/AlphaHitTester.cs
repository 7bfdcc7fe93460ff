/*
 * Copies a bitmap's pixels once as BGRA and tells whether a pixel is opaque enough to count as
 * shape.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopMascot.App.Rendering;

public sealed class AlphaHitTester
{
    private readonly byte[] _pixels;
    private readonly int _stride;
    public int Width { get; }
    public int Height { get; }

    public AlphaHitTester(BitmapSource source)
    {
        var normalized = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        Width = normalized.PixelWidth;
        Height = normalized.PixelHeight;
        _stride = Width * 4;
        _pixels = new byte[_stride * Height];
        normalized.CopyPixels(_pixels, _stride, 0);
    }

    public bool IsOpaqueAt(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
        // Alpha is byte 3 of each pixel, and 16 or more counts as opaque. At x=2, y=1, width 10,
        // the index is 40+8+3=51.
        return _pixels[y * _stride + x * 4 + 3] >= 16;
    }
}
