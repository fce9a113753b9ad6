/*
 * Storage contract for collections and their document memberships, keyed by GroupId and
 * DocumentId. Create, rename and add-membership take the time from the caller, so their timestamps
 * come from the use cases' clock.
 */
using CalraRix.Nest.Domain.Documents;
using CalraRix.Nest.Domain.Groups;

namespace CalraRix.Nest.Application.Collections;

public interface ICollectionRepository
{
    Task<IReadOnlyList<Collection>> ListCollectionsAsync(CancellationToken cancellationToken = default);
    Task<Collection> CreateAsync(string name, DateTimeOffset nowUtc, CancellationToken cancellationToken = default);
    Task RenameAsync(GroupId id, string newName, DateTimeOffset nowUtc, CancellationToken cancellationToken = default);
    Task DeleteAsync(GroupId id, CancellationToken cancellationToken = default);
    Task AddMembershipAsync(DocumentId documentId, GroupId groupId, DateTimeOffset nowUtc, CancellationToken cancellationToken = default);
    /// <summary>
    /// Membership removal takes the same document and group pair as AddMembershipAsync, but no
    /// timestamp.
    /// </summary>
    Task RemoveMembershipAsync(DocumentId documentId, GroupId groupId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Collection>> GetCollectionsForDocumentAsync(DocumentId documentId, CancellationToken cancellationToken = default);
}
