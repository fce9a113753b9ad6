/*
 * One theory damages a single-file snapshot in one of three ways, then expects Verify to report
 * Failed at the given level.
 */
using CalraRix.Protection.Core.Verification;

namespace CalraRix.Protection.Tests;

public sealed class VerifyTests : IDisposable
{
    private readonly GuardWorld _w = new();

    public void Dispose() => _w.Dispose();

    /// <summary>
    /// A missing object and an edited manifest are expected to be caught at Quick level. Changed
    /// object bytes are only checked at Full.
    /// </summary>
    [Theory]
    [InlineData("missing-object", VerificationLevel.Quick)]
    [InlineData("altered-object", VerificationLevel.Full)]
    [InlineData("altered-manifest", VerificationLevel.Quick)]
    public void Damage_fails_verification(string damage, VerificationLevel level)
    {
        _w.Write("a.txt", "a");
        var s = _w.Services();
        var job = s.Jobs.CreateJob(_w.Request());
        var id = s.Snapshots.CreateSnapshot(job.Id).SnapshotId;
        var objectFile = _w.Paths.ContentObjectFile(_w.Archive.ReadManifest(job.Id, id)!.Items.Single().Hash!);
        var manifestFile = Path.Combine(_w.Paths.SnapshotDirectory(job.Id, id), "manifest.json");
        switch (damage)
        {
            case "missing-object": File.Delete(objectFile); break;
            case "altered-object": File.WriteAllText(objectFile, "b"); break;
            // Renaming the path inside the manifest changes the manifest without touching the
            // stored object.
            default: File.WriteAllText(manifestFile, File.ReadAllText(manifestFile).Replace("a.txt", "z.txt")); break;
        }

        Assert.Equal(VerificationOutcome.Failed, s.Verifier.Verify(job.Id, id, level).Outcome);
    }
}
