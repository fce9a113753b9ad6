namespace CalraRix.Nest.Domain.Documents;

/// <summary>Kind of a stored document file. Persisted by member name.</summary>
public enum FileKind
{
    Pdf,
    Jpeg,
    Png,
    Tiff,
    Bmp,
    Gif,
    Heic,
    Docx,
    Txt,
}

/// <summary>Maps file names and kinds to each other and to MIME types.</summary>
public static class FileKinds
{
    /// <summary>
    /// Returns the kind for a file name's extension, ignoring case, or null for a type that can't
    /// be imported.
    /// </summary>
    public static FileKind? FromFileName(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".pdf" => FileKind.Pdf,
            ".jpg" or ".jpeg" => FileKind.Jpeg,
            ".png" => FileKind.Png,
            ".tif" or ".tiff" => FileKind.Tiff,
            ".docx" => FileKind.Docx,
            ".txt" => FileKind.Txt,
            _ => null,
        };

    public static string? ToMimeType(FileKind kind) => kind switch
    {
        FileKind.Pdf => "application/pdf",
        FileKind.Jpeg => "image/jpeg",
        FileKind.Png => "image/png",
        FileKind.Tiff => "image/tiff",
        FileKind.Bmp => "image/bmp",
        FileKind.Gif => "image/gif",
        FileKind.Heic => "image/heic",
        FileKind.Docx => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        FileKind.Txt => "text/plain",
        _ => null,
    };
}
