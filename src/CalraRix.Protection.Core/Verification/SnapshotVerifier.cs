/*
 * Checks a stored snapshot against its manifest and content store, and can record the result.
 * Check reads the manifest bytes, parses them and compares them with the stored manifest hash. It
 * then walks every live file entry: each must exist in content storage, and at Full level its
 * content is rehashed and compared. Verify runs Check and then writes the result through the
 * verification store, while Record writes a result already obtained. A manifest hash mismatch, or
 * any missing, mismatched or unreadable content, yields Failed.
 */
using CalraRix.Protection.Core.Hashing;
using CalraRix.Protection.Core.Manifests;
using CalraRix.Protection.Core.Snapshots;
using CalraRix.Protection.Core.Storage;

namespace CalraRix.Protection.Core.Verification;

public sealed class SnapshotVerifier
{
    private readonly IArchiveMetadataStore _archive;
    private readonly IContentReader _content;
    private readonly IVerificationStore _verificationStore;
    private readonly TimeProvider _timeProvider;

    public SnapshotVerifier(
        IArchiveMetadataStore archive,
        IContentReader content,
        IVerificationStore verificationStore,
        TimeProvider? timeProvider = null)
    {
        _archive = archive ?? throw new ArgumentNullException(nameof(archive));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _verificationStore = verificationStore
            ?? throw new ArgumentNullException(nameof(verificationStore));
        // Falls back to the system clock when no time provider is given; the clock only stamps
        // CheckedUtc.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public VerificationResult Verify(
        string jobId,
        string snapshotId,
        VerificationLevel level,
        IProgress<VerificationProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Persist(jobId, Check(jobId, snapshotId, level, progress, cancellationToken));

    public VerificationResult Check(
        string jobId,
        string snapshotId,
        VerificationLevel level,
        IProgress<VerificationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The timestamp is taken before any reading, so it marks the start of the check rather
        // than its end.
        var checkedUtc = _timeProvider.GetUtcNow().UtcDateTime;
        var details = new List<string>();
        var manifestBytes = _archive.ReadManifestBytes(jobId, snapshotId);
        if (manifestBytes is null)
        {
            // A missing manifest ends the check at once with all counts zero, since no items can
            // be listed.
            return Result(snapshotId, checkedUtc, level, VerificationOutcome.Failed, 0, 0, 0, 0, ["The snapshot manifest is missing."]);
        }

        SnapshotManifest manifest;
        try
        {
            manifest = ManifestSerializer.Deserialize(manifestBytes);
        }
        catch (Exception)
        {
            return Result(snapshotId, checkedUtc, level, VerificationOutcome.Failed, 0, 0, 0, 0, ["The snapshot manifest could not be read."]);
        }

        var manifestHashMatches = ManifestIntegrity.HashMatches(
            manifestBytes,
            _archive.ReadManifestHash(jobId, snapshotId));
        // A hash mismatch is noted but does not stop the item checks, so the details still list
        // content problems.
        if (!manifestHashMatches)
        {
            details.Add("The manifest hash does not match the manifest contents.");
        }

        var checkedItems = 0;
        var missing = 0;
        var mismatch = 0;
        var unreadable = 0;
        // Counted up front with the same filter as the loop below, so progress can report a fixed
        // total; the two filters must stay in step.
        var totalFiles = CountVerifiableFiles(manifest);

        foreach (var item in manifest.Items)
        {
            if (item.Type is not ItemType.File
                || item.State == ItemChangeState.Deleted
                || item.Hash is null)
            {
                continue;
            }

            // Cancellation is checked only between verifiable items and throws rather than
            // returning a partial result.
            cancellationToken.ThrowIfCancellationRequested();
            checkedItems++;

            // At levels other than Full only existence is tested; Full also streams the content
            // through SHA-256 and compares case-insensitively.
            if (!_content.Exists(item.Hash))
            {
                missing++;
                details.Add("Missing content: " + item.Path);
            }
            else if (level == VerificationLevel.Full)
            {
                try
                {
                    using var stream = _content.OpenRead(item.Hash);
                    if (!string.Equals(Sha256.ComputeHex(stream), item.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        mismatch++;
                        details.Add("Hash mismatch: " + item.Path);
                    }
                }
                catch (Exception)
                {
                    // Any exception while opening or hashing counts as unreadable rather than as a
                    // mismatch.
                    unreadable++;
                    details.Add("Unreadable content: " + item.Path);
                }
            }

            // Progress is reported after each verifiable item, so FilesChecked runs from 1 to
            // FilesTotal; for three files it reports 1/3, 2/3, 3/3.
            progress?.Report(new VerificationProgress
            {
                FilesChecked = checkedItems,
                FilesTotal = totalFiles,
                CurrentPath = item.Path
            });
        }

        // A manifest with no verifiable files is Passed as long as its hash matches.
        var outcome = manifestHashMatches && missing == 0 && mismatch == 0 && unreadable == 0
            ? VerificationOutcome.Passed
            : VerificationOutcome.Failed;

        return Result(snapshotId, checkedUtc, level, outcome, checkedItems, missing, mismatch, unreadable, details);
    }

    /// <summary>
    /// Persists a result produced elsewhere, such as by an earlier Check call, without running
    /// verification again.
    /// </summary>
    public void Record(string jobId, VerificationResult result) => Persist(jobId, result);

    private VerificationResult Persist(string jobId, VerificationResult result)
    {
        _verificationStore.WriteResult(jobId, result);
        return result;
    }

    private static int CountVerifiableFiles(SnapshotManifest manifest)
    {
        var count = 0;
        foreach (var item in manifest.Items)
        {
            if (item.Type is ItemType.File
                && item.State != ItemChangeState.Deleted
                && item.Hash is not null)
            {
                count++;
            }
        }

        return count;
    }

    private static VerificationResult Result(
        string snapshotId,
        DateTime checkedUtc,
        VerificationLevel level,
        VerificationOutcome outcome,
        int checkedItems,
        int missing,
        int mismatch,
        int unreadable,
        IReadOnlyList<string> details) => new()
        {
            SnapshotId = snapshotId,
            CheckedUtc = checkedUtc,
            Level = level,
            Outcome = outcome,
            CheckedItemCount = checkedItems,
            MissingContentCount = missing,
            HashMismatchCount = mismatch,
            UnreadableContentCount = unreadable,
            Details = details
        };
}
