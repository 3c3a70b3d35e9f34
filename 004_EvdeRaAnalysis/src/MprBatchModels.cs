namespace EvdeRa.Analysis;

/// <summary>Batch policy for reading, building and analyzing files.</summary>
public sealed record MprBatchOptions
{
    /// <summary>Gets whether to traverse nested directories.</summary>
    public bool Recursive { get; init; }
    /// <summary>Gets the bounded number of files read, built and analyzed concurrently.</summary>
    public int MaxConcurrency { get; init; } = 2;
    /// <summary>Gets the per-file reader policy.</summary>
    public MprBoardReadOptions Read { get; init; } = new();
    /// <summary>Gets geometry construction options; re-analysis must use these same options to validate snapshots.</summary>
    public MprGeometryOptions Geometry { get; init; } = new() { BuildContourMillingMaterial = true };
    /// <summary>Gets analysis options; re-analysis must use the same exact predicates.</summary>
    public MprAnalysisOptions Analysis { get; init; } = new();
}

/// <summary>One bounded batch issue without raw input or file contents.</summary>
public sealed record MprBatchIssue(string Code, string Path, string Message);
/// <summary>One direct file result.</summary>
public sealed record MprBatchFileResult(string Path, MprBoardSide? Side, MprBatchFileState State, MprSnapshotId? Snapshot);
