/*
 * Two execution outcomes; an uninitialised value reads as Completed.
 */
namespace EvdeRa.Analysis;

public enum MprAnalysisExecution
{
    Completed = 0,
    LimitReached = 1,
}
