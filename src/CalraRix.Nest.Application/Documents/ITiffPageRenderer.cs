namespace CalraRix.Nest.Application.Documents;

// Counterpart to IPdfPageRenderer for multi-page TIFFs. The OCR sweep calls GetPageCountAsync once
// to know how many pages to queue, then RenderPagePngAsync per page, so every
// page of a TIFF is OCR'd, not only the first.
public interface ITiffPageRenderer
{
    /// <summary>
    /// Call this before RenderPagePngAsync; the count is the exclusive upper bound for pageIndex,
    /// so 3 pages means indexes 0 to 2.
    /// </summary>
    Task<int> GetPageCountAsync(byte[] tiffBytes, CancellationToken cancellationToken = default);

    // pageIndex is 0-based. Implementations throw ArgumentOutOfRangeException when out of bounds;
    // callers probe GetPageCountAsync first and stop their loop accordingly.
    Task<byte[]> RenderPagePngAsync(byte[] tiffBytes, int pageIndex, CancellationToken cancellationToken = default);
}
