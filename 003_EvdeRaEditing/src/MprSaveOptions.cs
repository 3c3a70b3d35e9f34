/*
 * Describes how an edited program is saved and what the save reports: options go in, and a result
 * record comes out carrying the state, paths, source, output and diagnostics.
 */
using System.Collections.Generic;

namespace EvdeRa.Editing;

/// <summary>Filesystem choices for committing a prepared edit.</summary>
public sealed class MprSaveOptions
{
    public string? OutputPath { get; init; }
    public string? BackupDirectory { get; init; }
    /// <summary>
    /// Defaults to true unless an object initializer sets it to false.
    /// </summary>
    public bool CreateBackup { get; init; } = true;
    public MprSourceText? OverwriteTarget { get; init; }
}

/// <summary>Non-destructive result of a save preparation or direct overwrite.</summary>
public sealed record MprSaveResult(
    MprSaveState State,
    string OutputPath,
    string? BackupPath,
    MprSourceText Source,
    MprEditOutput Output,
    IReadOnlyList<MprDiagnostic> Diagnostics);

public enum MprSaveState
{
    NotCommitted,
    Unchanged,
    Committed,
}

internal enum MprSaveCheckpoint
{
    BeforeTempVerify,
    BeforeCommit,
    AfterCommit,
}
