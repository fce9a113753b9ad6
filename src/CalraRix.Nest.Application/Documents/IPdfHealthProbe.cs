namespace CalraRix.Nest.Application.Documents;

// Cheap read-only probe used by SystemHealthService.CheckPdfReadabilityAsync
// to verify the stored PDFs can still be loaded by PdfPig without firing
// off a full text extraction (which would be expensive for every document
// and would percolate through the extraction pipeline). The probe
// opens the PDF, asks PdfPig for at most one letter, and closes the
// document; any IOException / file-format / XReference error is surfaced
// as `false` so the caller can attribute "unreadable" to a single doc
// without distinguishing OOM-style failures from genuine corruption (the
// user-facing remediation is the same).
public interface IPdfHealthProbe
{
    /// <summary>
    /// Returns true when PdfPig can open the stream and walk at least
    /// one page; false on any exception (file-format, encryption,
    /// XReference, OOM). The caller owns the stream; this method
    /// must not Dispose it.
    /// </summary>
    Task<bool> CanRenderAsync(Stream pdfStream, CancellationToken cancellationToken = default);
}
