// Nest end to end on a real library folder: licence, import, OCR, recent documents with previews, search.
// Usage: dotnet run --project examples/NestExample -- <library folder> <query> <file>...
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Infrastructure.Composition;

// The library folder and the query are required; the files to import are optional. With only two
// arguments nothing is imported, and the program just lists and searches the library.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: NestExample <library folder> <query> <file>...");
    return 2;
}

// The composition is disposed when the program ends. All later steps use its Import, RunOcr,
// Documents, Thumbnails and Search members.
using var nest = await NestComposition.OpenAsync(args[0]);
var licence = nest.LicenseState.Current;
Console.WriteLine($"Library: {nest.Library.RootPath}");
Console.WriteLine($"Licence: {licence.Status} until {licence.TrialExpiresUtc:u} ({NestComposition.DefaultAppDatabasePath})");

var imported = new List<DocumentRecord>();
// Every argument from the third on is imported separately. A failure is printed and the loop goes
// on with the next file.
foreach (var file in args.Skip(2))
{
    try
    {
        // A duplicate still yields a document. The ids of the existing copies are appended to the
        // line.
        var result = await nest.Import.ExecuteAsync(file);
        var d = result.Document;
        Console.WriteLine($"Imported {file}: {d.Id} '{d.Metadata.Title}' {d.FileKind} {d.FileSizeBytes} bytes, " +
            $"category {d.Metadata.Category}, text {d.TextExtractionStatus}, OCR {d.OcrStatus}, " +
            $"thumbnail {nest.Thumbnails.Exists(d.Id)}" +
            (result.DuplicateOfExisting ? $", duplicate of {string.Join(", ", result.DuplicateOf)}" : string.Empty));
        imported.Add(d);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Not imported {file}: {ex.GetType().Name}: {ex.Message}");
    }
}

// OCR runs after all imports. It is run only for documents imported in this run that came back
// with OcrStatus Pending.
foreach (var d in imported.Where(d => d.OcrStatus == OcrStatus.Pending))
{
    Console.WriteLine($"OCR {d.Metadata.Title}: {await nest.RunOcr.ExecuteAsync(d.Id)}");
}

// Only the first page is listed, with previews cut to 80 characters. The count shown next to it is
// the library total.
var recent = await nest.Documents.ListRecentWithPreviewsAsync(DocumentPaging.PageSize, previewChars: 80);
Console.WriteLine($"Recent documents ({recent.Count} of {await nest.Documents.CountAsync()}):");
foreach (var item in recent)
{
    Console.WriteLine($"  {item.Document.ImportedAtUtc:u} {item.Document.FileKind,-5} {item.Document.Metadata.Title}: " +
        item.Preview.ReplaceLineEndings(" "));
}

// The query is the second argument, and every hit is printed with its score to two decimals.
var hits = await nest.Search.ExecuteAsync(args[1]);
Console.WriteLine($"Search '{args[1]}': {hits.Count} hit(s)");
foreach (var hit in hits)
{
    Console.WriteLine($"  {hit.Score:F2} {hit.Document.Metadata.Title}: {hit.Snippet.ReplaceLineEndings(" ")}");
}

return 0;
