/*
 * Defines the lifecycle states of a batch edit and the kinds of edit it can apply to a parsed
 * representation, with the batch's options, per-file items, progress, issues and report.
 */
using System.Security.Cryptography;

namespace EvdeRa.Editing;

/// <summary>Lifecycle state of a coordinate-preserving batch.</summary>
public enum MprBatchEditState
{
    /// <summary>
    /// NotRun is the zero value, so a state left unassigned reads as NotRun.
    /// </summary>
    NotRun,
    Prepared,
    Unchanged,
    Committed,
    Failed,
    Cancelled,
}

/// <summary>Category of an edit within a previously parsed representation.</summary>
public enum MprEditKind
{
    /// <summary>Replaces an existing value occurrence.</summary>
    Replace,
    /// <summary>Inserts content around an existing anchor.</summary>
    Insert,
    /// <summary>Deletes an existing value or record occurrence.</summary>
    Remove,
}

/// <summary>Reading, traversal and saving choices of a batch edit.</summary>
public sealed record MprBatchEditOptions
{
    /// <summary>Per-file reader options; a preset source identity is refused.</summary>
    public MprReadOptions Read { get; init; } = new();
    /// <summary>Whether a folder's nested directories are traversed.</summary>
    public bool Recursive { get; init; }
    /// <summary>Whether each changed file is written back; otherwise its output is only prepared.</summary>
    public bool SaveChanges { get; init; }
    /// <summary>Whether a saved file keeps a backup, as in <see cref="MprSaveOptions.CreateBackup"/>.</summary>
    public bool CreateBackup { get; init; } = true;
}

/// <summary>Outcome of one file: fingerprints before and after, backup and accepted changes.</summary>
public sealed record MprBatchEditItem(
    string Path,
    MprBatchEditState State,
    string? Baseline,
    string? Output,
    string? BackupPath,
    IReadOnlyList<MprEditChange> Changes,
    IReadOnlyList<MprDiagnostic> Diagnostics);

/// <summary>One batch issue that belongs to no file's own outcome.</summary>
public sealed record MprBatchEditIssue(string Code, string Path, string Message);

/// <summary>Reported after each file; Completed counts from 1.</summary>
public sealed record MprBatchEditProgress(int Completed, int Total, MprBatchEditItem Item);

/// <summary>All items in selection order, with the selection's and the batch's issues.</summary>
public sealed record MprBatchEditReport(
    bool Complete,
    bool Cancelled,
    IReadOnlyList<MprBatchEditItem> Items,
    IReadOnlyList<MprBatchEditIssue> Issues);
