/*
 * Defines the lifecycle states of a batch edit and the kinds of edit it can apply to a parsed
 * representation.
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
