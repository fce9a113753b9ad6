/*
 * Exposes the library root, its duplicates, failed and trash paths, and a cancellable async setup
 * call.
 */
namespace CalraRix.Nest.Application.Library;

public interface INestLibrary
{
    string RootPath { get; }
    string DuplicatesPath { get; }
    string FailedPath { get; }
    string TrashPath { get; }
    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);
}
