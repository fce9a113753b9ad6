using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// Decodes TIFF frames (pages) with BitMiracle.LibTiff.NET. Serves both the TIFF thumbnail and
/// the OCR page renderer, so every frame goes through one decode path.
/// </summary>
internal static class LibTiffDecoder
{
    /// <summary>Number of frames (image directories) in the file; throws when the bytes are not a TIFF.</summary>
    public static int GetFrameCount(byte[] tiffBytes)
    {
        using var tiff = Open(tiffBytes) ?? throw new InvalidDataException("The file is not a readable TIFF.");
        return tiff.NumberOfDirectories();
    }

    /// <summary>
    /// Decodes one frame (0-based) into an RGBA bitmap with the top-left origin. Returns null when
    /// the bytes are not a TIFF or the frame does not exist or cannot be decoded.
    /// </summary>
    public static SKBitmap? DecodeFrame(byte[] tiffBytes, int frame)
    {
        using var tiff = Open(tiffBytes);
        if (tiff is null || frame < 0 || frame > short.MaxValue || !tiff.SetDirectory((short)frame))
            return null;

        var width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        var height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        // ReadRGBAImage packs each pixel as R, G, B, A bytes in memory on little-endian machines.
        var raster = new int[width * height];
        if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
            return null;

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        Marshal.Copy(raster, 0, bitmap.GetPixels(), raster.Length);
        return bitmap;
    }

    private static Tiff? Open(byte[] tiffBytes) =>
        Tiff.ClientOpen("tiff", "r", new MemoryStream(tiffBytes, writable: false), new TiffStream());
}
