/*
 * Creates a temporary library folder for OCR tests and generates the printed input files they
 * import. Pages are drawn as black text on white with SkiaSharp, then encoded as PNG or JPEG
 * images, as multi-page PDFs, or as multi-frame RGB TIFFs written scanline by scanline through
 * LibTiff. All generated files go under an "in" subfolder. Dispose releases pooled SQLite
 * connections before deleting the folder. ProgressLog keeps every OCR progress report for later
 * assertions.
 */
using BitMiracle.LibTiff.Classic;
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Infrastructure.Composition;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace CalraRix.Nest.Ocr.Tests;

/// <summary>A temp library with its own app database, and the printed files the tests import.</summary>
public sealed class TempLibrary : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("nest-ocr-tests-").FullName;

    /// <summary>
    /// The library folder and app database sit side by side inside the temporary folder.
    /// </summary>
    public Task<NestComposition> OpenAsync() =>
        NestComposition.OpenAsync(Path.Combine(Dir, "library"), Path.Combine(Dir, "app.db"));

    public string Image(string name, params string[] lines)
    {
        using var page = Draw(1000, 600, lines);
        // A name ending in ".png" is encoded as PNG, and any other name as JPEG, both at quality
        // 95.
        var format = name.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
        return Write(name, page.Encode(format, 95).ToArray());
    }

    /// <summary>A Letter-size PDF with one line of words per page.</summary>
    public string Pdf(string name, params string[] pages)
    {
        using var stream = new MemoryStream();
        using (var document = SKDocument.CreatePdf(stream))
        {
            foreach (var words in pages)
            {
                // Each 612 by 792 point page gets a single line of text at size 32.
                DrawLines(document.BeginPage(612, 792), 32, [words]);
                document.EndPage();
            }
            document.Close();
        }
        return Write(name, stream.ToArray());
    }

    /// <summary>An RGB TIFF with one frame per page.</summary>
    public string Tiff(string name, params string[] pages)
    {
        // Writing an empty file first creates the "in" folder and gives the path, and LibTiff then
        // overwrites the file.
        var path = Write(name, []);
        using var tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w");
        foreach (var words in pages)
        {
            using var page = Draw(900, 300, words);
            tiff.SetField(TiffTag.IMAGEWIDTH, page.Width);
            tiff.SetField(TiffTag.IMAGELENGTH, page.Height);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            // One strip holds the whole frame, and SUBFILETYPE marks each frame as a page of a
            // multi-page file.
            tiff.SetField(TiffTag.ROWSPERSTRIP, page.Height);
            tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            // With CONTIG planar configuration each row interleaves red, green and blue, 3 bytes
            // per pixel.
            var row = new byte[page.Width * 3];
            for (var y = 0; y < page.Height; y++)
            {
                for (var x = 0; x < page.Width; x++)
                {
                    var pixel = page.GetPixel(x, y);
                    (row[x * 3], row[x * 3 + 1], row[x * 3 + 2]) = (pixel.Red, pixel.Green, pixel.Blue);
                }
                tiff.WriteScanline(row, y);
            }
            // Writing the directory closes this frame, so the next page's fields start a new one.
            tiff.WriteDirectory();
        }
        return path;
    }

    public string Write(string name, byte[] bytes)
    {
        // Inputs are kept under "in", apart from the library folders the composition creates.
        var path = Path.Combine(Dir, "in", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static SKBitmap Draw(int width, int height, params string[] lines)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        DrawLines(canvas, 48, lines);
        return bitmap;
    }

    private static void DrawLines(SKCanvas canvas, float size, string[] lines)
    {
        using var font = new SKFont(SKTypeface.Default, size);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        for (var i = 0; i < lines.Length; i++)
            canvas.DrawText(lines[i], 60, 120 + i * size * 1.6f, SKTextAlign.Left, font, paint);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so they are released before
        // the folder is deleted. An IOException during cleanup is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}

public sealed class ProgressLog : IProgress<OcrProgress>
{
    public List<OcrProgress> Reports { get; } = [];
    public void Report(OcrProgress value) => Reports.Add(value);
}
