using CalraRix.Nest.Application.Documents;
using Tesseract;

namespace CalraRix.Nest.Infrastructure.Documents;

/// <summary>
/// OCR via Tesseract 5, offline.
/// Ships the "fast" English LSTM model (eng.traineddata); engine/config changes (e.g. adding a second language) are
/// re-OCR events and bump ocr_engine_version.
/// Thread-safety: the Tesseract engine is not safe to use concurrently, so calls are serialized with a semaphore;
/// concurrency is achieved at the page-processing level instead.
/// </summary>
public sealed class TesseractOcrEngine : IOcrEngine, IDisposable
{
    public const string Engine = "Tesseract/eng/lstm-fast/v5";

    private readonly string _tessdataPath;
    private readonly string _language;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TesseractEngine? _engine;
    private bool _disposed;

    public string EngineName => Engine;

    /// <param name="tessdataPath">
    /// Folder holding the trained-data file(s). Null resolves to the "tessdata" folder next to the executable,
    /// which is where Nest's packaging copies eng.traineddata.
    /// </param>
    public TesseractOcrEngine(string? tessdataPath = null, string language = "eng")
    {
        _tessdataPath = tessdataPath ?? Path.Combine(AppContext.BaseDirectory, "tessdata");
        _language = string.IsNullOrWhiteSpace(language) ? "eng" : language;
    }

    public async Task<OcrPageResult?> RecognizeAsync(Stream pageImage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pageImage);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Pix.LoadFromMemory needs contiguous bytes; pageImage is almost always a MemoryStream, but be safe.
        byte[] bytes;
        // The buffer is borrowed as-is only when it spans the whole array, so no bytes beyond the
        // stream's length reach Pix; otherwise the stream is copied from its current position.
        if (pageImage is MemoryStream ms && ms.TryGetBuffer(out var segment) && segment.Offset == 0 && segment.Count == segment.Array!.Length)
        {
            bytes = segment.Array;
        }
        else
        {
            using var buffer = new MemoryStream();
            await pageImage.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            bytes = buffer.ToArray();
        }

        // The gate is taken after the bytes are read, so a slow source stream never holds up other
        // pages waiting for the engine.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cancellation only applies before the work starts; once RecognizeCore runs it
            // completes and the gate is released in finally.
            return await Task.Run(() => RecognizeCore(bytes), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private OcrPageResult? RecognizeCore(byte[] pngBytes)
    {
        // A per-page failure (a corrupt or pathological rasterized page, a native Tesseract error) surfaces as a
        // null result rather than a thrown exception. A missing tessdata folder still throws.
        var engine = EnsureEngine();
        try
        {
            using var pix = Pix.LoadFromMemory(pngBytes);
            using var page = engine.Process(pix);
            var text = page.GetText() ?? string.Empty;
            // Tesseract reports mean confidence as 0..1; for example 0.87 becomes 87.
            var confidence = page.GetMeanConfidence() * 100f; // 0..1 -> 0..100
            return new OcrPageResult(text, confidence);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Created lazily on first use under the gate, so only one engine is built even with concurrent
    /// callers.
    /// </summary>
    private TesseractEngine EnsureEngine()
    {
        if (_engine is not null)
            return _engine;
        if (!Directory.Exists(_tessdataPath))
            throw new DirectoryNotFoundException($"Tesseract tessdata folder not found: {_tessdataPath}");
        // A bad language name or a missing trained-data file throws here, outside the per-page
        // catch, so it reaches the caller.
        _engine = new TesseractEngine(_tessdataPath, _language, EngineMode.LstmOnly);
        return _engine;
    }

    /// <summary>
    /// Disposing while a recognition is in flight is not guarded; callers must let pending pages
    /// finish first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _engine?.Dispose();
        _gate.Dispose();
    }
}
