/*
 * Exposes the current LicenseStatus, four capability flags for import, metadata editing, deletion
 * and OCR, and a RequireWrite check that takes an operation name.
 */
using CalraRix.Licensing.Core;
namespace CalraRix.Nest.Application.Licensing;

public interface IAppAccessPolicy
{
    LicenseStatus CurrentStatus { get; }
    bool CanImportDocuments { get; }
    bool CanEditDocumentMetadata { get; }
    bool CanDeleteLibraryEntries { get; }
    bool CanRunOcr { get; }
    void RequireWrite(string operationName);
}
