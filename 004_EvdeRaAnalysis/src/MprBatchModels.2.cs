/*
 * Run status enums, each defaulting to NotRun at zero, plus the operation kind enum.
 */
using System.Collections.Immutable;

namespace EvdeRa.Analysis;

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
