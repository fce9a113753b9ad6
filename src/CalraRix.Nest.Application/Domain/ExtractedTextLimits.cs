namespace CalraRix.Nest.Domain.Documents;

/// <summary>Text after <see cref="ExtractedTextLimits.Clamp"/>; WasTruncated tells that it was cut.</summary>
public sealed record TruncatedText(string Text, bool WasTruncated);

/// <summary>Upper bound on the extracted or OCR text stored per document.</summary>
public static class ExtractedTextLimits
{
    public const int MaxCharacters = 500_000;

    /// <summary>
    /// Cuts text longer than <see cref="MaxCharacters"/> to that length, one character less when
    /// the cut would split a surrogate pair.
    /// </summary>
    public static TruncatedText Clamp(string text)
    {
        if (text.Length <= MaxCharacters)
        {
            return new TruncatedText(text, false);
        }

        var length = char.IsHighSurrogate(text[MaxCharacters - 1]) ? MaxCharacters - 1 : MaxCharacters;
        return new TruncatedText(text[..length], true);
    }
}
