/*
 * Draws a two-color checkerboard thumbnail for .mcthumb paths and returns null for every other
 * path. The image is at most 64 by 48 pixels, reduced to the request's maximum size, and filled
 * row by row with four bytes per pixel.
 */
using System.IO;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedPocSample;

/// <summary>
/// Provides deterministic eight-pixel checkerboard thumbnails for files with the sample's .mcthumb
/// extension. Ordinary files are declined so the host's normal thumbnail fallbacks remain intact.
/// </summary>
public sealed class ManagedPocThumbnailProvider : IThumbnailProviderExtension
{
    public bool Initialize(IThumbnailProviderContext context)
    {
        context.Log(ExtensionLogLevel.Debug, "C# POC thumbnail provider initialized.");
        return true;
    }

    public ThumbnailImage? GetThumbnail(ThumbnailRequest request, IThumbnailProviderContext context)
    {
        if (!Path.GetExtension(request.FullPath).Equals(".mcthumb", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Takes the smaller of the request and 64x48; for example, a 256x256 request yields 64x48
        // and a 32x32 request yields 32x32.
        var width = Math.Min(request.MaximumWidth, 64);
        var height = Math.Min(request.MaximumHeight, 48);
        // checked makes an overflowing byte count throw OverflowException instead of wrapping
        // around.
        var pixels = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = ((y * width) + x) * 4;
                // Squares are eight pixels wide. For example, x=10, y=3 gives (1 + 0) % 2 = 1, the
                // alternate color, while x=10, y=9 gives (1 + 1) % 2 = 0, the base color.
                var alternate = ((x / 8) + (y / 8)) % 2 != 0;
                pixels[offset] = alternate ? (byte)0xDC : (byte)0x3C;
                pixels[offset + 1] = alternate ? (byte)0x6E : (byte)0xBE;
                pixels[offset + 2] = alternate ? (byte)0x46 : (byte)0xE6;
                // The fourth byte is 0xFF for both colors.
                pixels[offset + 3] = 0xFF;
            }
        }

        return new ThumbnailImage(width, height, pixels);
    }

    public void Dispose()
    {
    }
}
