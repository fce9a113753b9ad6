using CalraRix.Protection.Core.Verification;
using CalraRix.Protection.LocalStore;

namespace CalraRix.Protection.Tests;

public sealed class VerifyTests : IDisposable
{
    private readonly TestArchive _a = new();

    public void Dispose() => _a.Dispose();

    private VerificationResult Verify(string snapshotId, VerificationLevel level) =>
        new SnapshotVerifier(_a.Store, new LocalContentReader(_a.ArchiveRoot), new LocalVerificationStore(_a.ArchiveRoot))
            .Verify("job1", snapshotId, level);

    [Theory]
    [InlineData(VerificationLevel.Quick)]
    [InlineData(VerificationLevel.Full)]
    public void A_clean_snapshot_passes_and_the_result_is_stored(VerificationLevel level)
    {
        _a.Write("a.txt", "a");
        _a.Write("sub/b.txt", "b");
        var id = _a.Snapshot().SnapshotId;

        var result = Verify(id, level);

        Assert.Equal(VerificationOutcome.Passed, result.Outcome);
        Assert.Equal(2, result.CheckedItemCount);
        Assert.Equal(VerificationOutcome.Passed, new LocalVerificationStore(_a.ArchiveRoot).ReadResult("job1", id)!.Outcome);
    }

    [Theory]
    [InlineData("missing-object", VerificationLevel.Quick)]
    [InlineData("altered-object", VerificationLevel.Full)]
    [InlineData("altered-manifest", VerificationLevel.Quick)]
    public void Damage_fails_verification(string damage, VerificationLevel level)
    {
        _a.Write("a.txt", "a");
        var id = _a.Snapshot().SnapshotId;
        var objectFile = _a.ObjectFile(_a.Manifest(id).Items.Single().Hash!);
        var manifestFile = Path.Combine(_a.ArchiveRoot, "jobs", "job1", "snapshots", id, "manifest.json");
        switch (damage)
        {
            case "missing-object": File.Delete(objectFile); break;
            case "altered-object": File.WriteAllText(objectFile, "b"); break;
            default: File.WriteAllText(manifestFile, File.ReadAllText(manifestFile).Replace("a.txt", "z.txt")); break;
        }

        Assert.Equal(VerificationOutcome.Failed, Verify(id, level).Outcome);
    }
}
