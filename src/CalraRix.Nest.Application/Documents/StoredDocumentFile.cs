/*
 * Records a stored file's relative path and its size in bytes.
 */
namespace CalraRix.Nest.Application.Documents;

public sealed record StoredDocumentFile(string RelativePath, long SizeBytes);
