using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Infrastructure.Documents;

namespace CalraRix.Nest.Ocr.Tests;

/// <summary>
/// Each test gets its own temp library, and it is deleted after the test.
/// </summary>
public sealed class OcrTests : IDisposable
{
    private readonly TempLibrary _temp = new();

    public void Dispose() => _temp.Dispose();

    [Theory]
    [InlineData("scan.png")]
    public async Task Ocr_of_an_image_stores_its_text_and_the_document_is_found_by_a_word(string name)
    {
        using var nest = await _temp.OpenAsync();
        var document = (await nest.Import.ExecuteAsync(_temp.Image(name, "Invoice from Harbor Supplies", "Total amount due"))).Document;
        Assert.Equal(OcrStatus.Pending, document.OcrStatus);

        var status = await nest.RunOcr.ExecuteAsync(document.Id);

        // OCR of a rendered image may come back as either Succeeded or LowConfidence, so the test
        // accepts both.
        Assert.Contains(status, new[] { OcrStatus.Succeeded, OcrStatus.LowConfidence });
        Assert.Equal(status, (await nest.Documents.GetAsync(document.Id))!.OcrStatus);
        var stored = await nest.Documents.GetRestorableExtractedTextAsync(document.Id);
        Assert.Contains("Harbor Supplies", stored!.Text);
        Assert.Equal(TesseractOcrEngine.Engine, stored.EngineName);
        // The lowercase query finds text stored as "Supplies", so this search ignores case.
        Assert.Equal(document.Id, Assert.Single(await nest.Search.ExecuteAsync("supplies")).Document.Id);
    }

    [Theory]
    [InlineData("pages.pdf")]
    [InlineData("pages.tif")]
    public async Task Ocr_of_a_two_page_pdf_or_tiff_reads_and_joins_every_page(string name)
    {
        using var nest = await _temp.OpenAsync();
        string[] pages = ["Meadow lantern", "Copper harvest"];
        var path = name.EndsWith(".pdf") ? _temp.Pdf(name, pages) : _temp.Tiff(name, pages);
        var document = (await nest.Import.ExecuteAsync(path)).Document;
        var progress = new ProgressLog();

        var status = await nest.RunOcr.ExecuteAsync(document.Id, progress);

        Assert.Equal(OcrStatus.Succeeded, status);
        // Progress is reported once per page as (page, total), in page order.
        Assert.Equal([new OcrProgress(1, 2), new OcrProgress(2, 2)], progress.Reports);
        var text = (await nest.Documents.GetRestorableExtractedTextAsync(document.Id))!.Text;
        // Pages are joined by a blank line. The \s* allows trailing whitespace from the engine at
        // the end of the first page.
        Assert.Matches(@"^Meadow lantern\s*\n\nCopper harvest", text);
        Assert.Single(await nest.Search.ExecuteAsync("harvest"));
    }

    [Fact]
    public async Task A_pdf_text_layer_is_extracted_at_import_and_an_unreadable_pdf_is_still_imported()
    {
        using var nest = await _temp.OpenAsync();
        var pdf = (await nest.Import.ExecuteAsync(_temp.Pdf("letter.pdf", "Meadow lantern", "Copper harvest"))).Document;
        var broken = (await nest.Import.ExecuteAsync(_temp.Write("broken.pdf", "not a pdf"u8.ToArray()))).Document;

        // A PDF with a real text layer is complete at import and needs no OCR.
        Assert.Equal((TextExtractionStatus.Complete, OcrStatus.NotRequired), (pdf.TextExtractionStatus, pdf.OcrStatus));
        Assert.Equal(pdf.Id, Assert.Single(await nest.Search.ExecuteAsync("harvest")).Document.Id);
        // Bytes that are not a PDF still import, with extraction marked Failed.
        Assert.Equal(TextExtractionStatus.Failed, broken.TextExtractionStatus);
        Assert.Equal((true, false), ((await nest.Documents.GetAsync(pdf.Id))!.HasExtractableText, (await nest.Documents.GetAsync(broken.Id))!.HasExtractableText));
    }

    [Fact]
    public async Task Ocr_records_NotSupported_for_text_and_Failed_for_an_unreadable_stored_file()
    {
        using var nest = await _temp.OpenAsync();
        var txt = (await nest.Import.ExecuteAsync(_temp.Write("notes.txt", "plain words"u8.ToArray()))).Document;
        var png = (await nest.Import.ExecuteAsync(_temp.Image("broken.png", "Lost words"))).Document;
        var tif = (await nest.Import.ExecuteAsync(_temp.Tiff("broken.tif", "Lost words"))).Document;
        // The stored copies are overwritten after import. Import succeeds, and only OCR meets the
        // bad bytes.
        foreach (var broken in new[] { png, tif })
            File.WriteAllBytes(nest.Storage.ResolveAbsolutePath(broken.StoredRelativePath), "not an image"u8.ToArray());

        // A text file is not an OCR candidate, so it gets NotSupported rather than Failed.
        Assert.Equal(OcrStatus.NotSupported, await nest.RunOcr.ExecuteAsync(txt.Id));
        Assert.Equal(OcrStatus.Failed, await nest.RunOcr.ExecuteAsync(png.Id));
        Assert.Equal(OcrStatus.Failed, await nest.RunOcr.ExecuteAsync(tif.Id));
        // The Failed outcome is saved on the document, not only returned.
        Assert.Equal(OcrStatus.Failed, (await nest.Documents.GetAsync(tif.Id))!.OcrStatus);
    }

    [Fact]
    public async Task Import_makes_a_thumbnail_for_pdf_png_jpeg_and_tiff_and_repair_brings_a_deleted_one_back()
    {
        using var nest = await _temp.OpenAsync();
        string[] files =
        [
            _temp.Pdf("one.pdf", "Granite window"), _temp.Image("two.png", "Velvet orchard"),
            _temp.Image("three.jpg", "Silver meadow"), _temp.Tiff("four.tif", "Amber harbor", "Second page"),
        ];
        var ids = new List<DocumentId>();
        foreach (var file in files)
            ids.Add((await nest.Import.ExecuteAsync(file)).Document.Id);

        Assert.All(ids, id => Assert.True(nest.Thumbnails.Exists(id)));
        Assert.Empty((await nest.CheckLibraryHealth.ExecuteAsync()).MissingThumbnails);

        await nest.Thumbnails.DeleteAsync(ids[0]);
        Assert.Equal([ids[0]], (await nest.CheckLibraryHealth.ExecuteAsync()).MissingThumbnails);
        // A document whose stored file is gone too is passed over without stopping the repair.
        var lost = (await nest.Documents.GetAsync(ids[1]))!;
        File.Delete(nest.Storage.ResolveAbsolutePath(lost.StoredRelativePath));
        await nest.Thumbnails.DeleteAsync(ids[1]);
        // Only ids[0] counts, because ids[1] has no stored file to render from.
        Assert.Equal(1, (await nest.Repair.ExecuteAsync()).ThumbnailsRegenerated);
        Assert.True(nest.Thumbnails.Exists(ids[0]));
    }
}
