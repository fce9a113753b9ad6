namespace CalraRix.Nest.Application.Documents;

/// <summary>OCR output for a single page: the recognised text and the mean word-level
/// confidence (0–100) as reported by the OCR engine.</summary>
public sealed record OcrPageResult(string Text, float MeanConfidence);

/// <summary>UI progress report for a multi-page OCR pass.</summary>
public readonly record struct OcrProgress(int CurrentPage, int TotalPages)
{
    /// <summary>
    /// Zero or negative totals give 0 instead of dividing by zero. For example, page 3 of 12 gives
    /// 0.25.
    /// </summary>
    public double Fraction => TotalPages <= 0 ? 0.0 : (double)CurrentPage / TotalPages;
}
