/*
 * Test fixture that gives each test its own temporary folder, holding the library root, the app
 * database and the input files. OpenAsync opens a NestComposition over that folder. Txt and Docx
 * write input files under the "in" subfolder. Dispose clears SQLite's connection pools first so
 * the folder holding app.db can then be deleted.
 */
using System.IO.Compression;
using System.Security;
using CalraRix.Nest.Infrastructure.Composition;
using Microsoft.Data.Sqlite;

namespace CalraRix.Nest.Tests;

public sealed class TestClock : CalraRix.Licensing.Core.IClock
{
    /// <summary>
    /// Settable, so a test can move the licensing clock to a chosen instant instead of using real
    /// time.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A temp folder holding a library, the per-user app database and the files to import.</summary>
public sealed class TempLibrary : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("nest-tests-").FullName;
    public TestClock LicensingClock { get; } = new();
    public string Root => Path.Combine(Dir, "library");

    /// <summary>
    /// Passing another root opens a different library while keeping the same app.db and licensing
    /// clock.
    /// </summary>
    public Task<NestComposition> OpenAsync(string? root = null) =>
        NestComposition.OpenAsync(root ?? Root, Path.Combine(Dir, "app.db"), LicensingClock);

    public string Txt(string name, string text)
    {
        var path = Path.Combine(Dir, "in", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public string Docx(string name, params string[] paragraphs)
    {
        var path = Path.Combine(Dir, "in", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The writer is declared after the archive, so it is disposed first and flushes the entry
        // before the archive closes. The archive holds only the one document.xml entry.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
        // Text is escaped before tabs are swapped, so the inserted tab markup is not escaped. For
        // example "a\tb" becomes <w:t>a</w:t><w:tab/><w:t>b</w:t>.
        writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
            string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{SecurityElement.Escape(p).Replace("\t", "</w:t><w:tab/><w:t>")}</w:t></w:r></w:p>")) +
            "</w:body></w:document>");
        return path;
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep app.db open and block the delete below. A delete that
        // still fails with IOException is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}
