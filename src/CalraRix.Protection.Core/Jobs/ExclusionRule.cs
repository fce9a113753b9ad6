namespace CalraRix.Protection.Core.Jobs;

/// <summary>
/// A path pattern left out of every snapshot of a job. <c>*</c> and <c>?</c> are wildcards; a
/// pattern without <c>/</c> matches an item's name at any depth, one with <c>/</c> matches its
/// relative path. Matching ignores case.
/// </summary>
public sealed record ExclusionRule(string Pattern);
