/*
 * Batch options, issue and file-result records; run status enums, each defaulting to NotRun at
 * zero, plus the operation kind enum.
 */
using System.Collections.Immutable;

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


public enum MprBatchEvaluationState
{
    NotRun = 0,
    Succeeded = 1,
    Failed = 2,
    Cancelled = 3,
}

public enum MprBatchFileState
{
    NotRun = 0,
    Read = 1,
    Failed = 2,
    Cancelled = 3,
}

public enum MprBatchItemState
{
    NotRun = 0,
    Completed = 1,
    /// <summary>
    /// Only item states have this, so Failed is 3 here, not 2.
    /// </summary>
    PartialFailure = 2,
    Failed = 3,
    Cancelled = 4,
}

public enum MprBatchOperation
{
    Read = 0,
    Project = 1,
    Analyze = 2,
}
