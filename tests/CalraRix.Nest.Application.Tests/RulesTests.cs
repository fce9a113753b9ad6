/*
 * Tests pure rules: archive schema and path checks, the size-limited stream copy, AppVersion
 * parsing and ordering, the clamp on extracted text, file-kind mapping, and inferring a category
 * from a title. Each test feeds fixed inputs to a static helper or value type and compares the
 * result. Error cases are checked through the reason or limit carried by the thrown exception.
 */
using CalraRix.Nest.Application.Documents;
using CalraRix.Nest.Application.Updates;
using CalraRix.Nest.Domain.Documents;

namespace CalraRix.Nest.Application.Tests;

public class ArchiveIntegrityTests
{
    /// <summary>
    /// The supported schema is accepted even with surrounding spaces. The known prefix with another
    /// version gives UnsupportedSchemaVersion, and null is treated as a foreign schema.
    /// </summary>
    [Theory]
    [InlineData("  " + ArchiveIntegrity.SupportedSchema + " ", null)]
    [InlineData(ArchiveIntegrity.SchemaPrefix + "V1", NotANestArchiveReason.UnsupportedSchemaVersion)]
    [InlineData(null, NotANestArchiveReason.UnrecognisedSchema)]
    public void Schema_is_recognised_other_version_or_foreign(string? schema, NotANestArchiveReason? expected)
    {
        // The null-forgiving operator lets the null case reach the method. Record.Exception
        // returns null when nothing is thrown.
        var error = Record.Exception(() => ArchiveIntegrity.EnsureRecognisedSchema(schema!));

        Assert.Equal(expected, (error as NotANestArchiveException)?.Reason);
        // This second check also fails if some other exception type is thrown in a case that
        // expects success, which the reason comparison alone would let through.
        Assert.Equal(expected is null, error is null);
    }

    /// <summary>
    /// Dots inside a segment, and even a "..." segment, are allowed. A ".." segment is rejected, as
    /// are rooted paths, backslash UNC or drive-letter paths, and blank text.
    /// </summary>
    [Theory]
    [InlineData("documents/a..b/...", true)]
    [InlineData("../escape.pdf", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("\\server\\share", false)]
    [InlineData("C:\\Windows\\x.pdf", false)]
    [InlineData(" ", false)]
    public void Unsafe_archive_paths_are_rejected(string path, bool safe) =>
        Assert.Equal(safe, ArchiveIntegrity.IsSafeArchivePath(path));

    [Fact]
    public async Task Copy_limit_passes_the_exact_size_and_stops_one_byte_over()
    {
        var bytes = new byte[200_000];
        Random.Shared.NextBytes(bytes);
        var exact = new MemoryStream();
        // A limit equal to the 200,000-byte length copies every byte unchanged.
        await ArchiveIntegrity.CopyWithLimitAsync(new MemoryStream(bytes), exact, bytes.Length);
        Assert.Equal(bytes, exact.ToArray());

        var over = new MemoryStream();
        var error = await Assert.ThrowsAsync<ArchiveEntryTooLargeException>(
            () => ArchiveIntegrity.CopyWithLimitAsync(new MemoryStream(bytes), over, bytes.Length - 1));
        // One byte under the length throws, and the exception reports the limit that was exceeded.
        Assert.Equal(bytes.Length - 1, error.LimitBytes);
        // The destination ends up shorter than the source, so the copy stops partway instead of
        // writing everything first.
        Assert.True(over.Length < bytes.Length);
    }
}

public class AppVersionTests
{
    /// <summary>
    /// Spaces are trimmed and missing parts become zero. A fourth part is accepted but left out of
    /// ToString. Suffixes, empty parts, a sign, five parts and empty text all fail.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", "1.2.3")]
    [InlineData(" 2 ", "2.0.0")]
    [InlineData("1.10", "1.10.0")]
    [InlineData("1.2.3.4", "1.2.3")]
    [InlineData("1.2.3-beta", null)]
    [InlineData("1..2", null)]
    [InlineData("+1.2", null)]
    [InlineData("1.2.3.4.5", null)]
    [InlineData("", null)]
    public void Parses_one_to_four_numeric_parts(string text, string? expected)
    {
        var parsed = AppVersion.TryParse(text, out var version);

        Assert.Equal(expected is not null, parsed);
        if (parsed)
        {
            Assert.Equal(expected, version.ToString());
        }
    }

    [Fact]
    public void Orders_numerically_with_missing_parts_as_zero()
    {
        // A version string that does not parse throws here, so a typo in the test literals fails
        // loudly.
        AppVersion V(string s) => AppVersion.TryParse(s, out var v) ? v : throw new FormatException(s);

        // Parts compare as numbers, so 10 beats 9 where a text comparison would not.
        Assert.True(V("1.10.0") > V("1.9.9"));
        Assert.True(V("2") == V("2.0.0"));
        Assert.True(V("1.2.3") < V("1.2.4"));
        Assert.Equal(0, V("3.1").CompareTo(V("3.1.0")));
    }
}

public class DocumentRulesTests
{
    [Fact]
    public void Clamp_keeps_the_limit_and_marks_truncation()
    {
        var atLimit = new string('a', ExtractedTextLimits.MaxCharacters);
        // Text of exactly MaxCharacters comes back as it is and is not marked as truncated.
        Assert.Equal(new TruncatedText(atLimit, false), ExtractedTextLimits.Clamp(atLimit));

        var clamped = ExtractedTextLimits.Clamp(atLimit + "b");
        Assert.True(clamped.WasTruncated);
        Assert.Equal(atLimit, clamped.Text);

        // The emoji is a surrogate pair, so this text is MaxCharacters + 1 chars long. Cutting at
        // MaxCharacters would split the pair, so the whole pair is dropped and MaxCharacters - 1
        // chars remain.
        var splitPair = ExtractedTextLimits.Clamp(new string('a', ExtractedTextLimits.MaxCharacters - 1) + "😀");
        Assert.True(splitPair.WasTruncated);
        Assert.Equal(ExtractedTextLimits.MaxCharacters - 1, splitPair.Text.Length);
    }

    /// <summary>
    /// The upper-case ".PDF" extension still maps to Pdf.
    /// </summary>
    [Theory]
    [InlineData("scan.PDF", FileKind.Pdf, "application/pdf")]
    public void Importable_file_names_map_to_kind_and_mime_type(string fileName, FileKind kind, string mimeType)
    {
        Assert.Equal(kind, FileKinds.FromFileName(fileName));
        Assert.Equal(mimeType, FileKinds.ToMimeType(kind));
    }

    /// <summary>
    /// The upper-case word INVOICE is enough for Invoice. A camera-style name and an empty title
    /// stay Unclassified.
    /// </summary>
    [Theory]
    [InlineData("ACME INVOICE 2024-03", DocumentCategory.Invoice)]
    [InlineData("IMG_0042", DocumentCategory.Unclassified)]
    [InlineData("", DocumentCategory.Unclassified)]
    public void Category_is_inferred_from_title(string title, DocumentCategory expected) =>
        Assert.Equal(expected, DocumentCategoryInference.FromTitle(title));
}
