/*
 * Six coverage states, with Checked as the zero default value.
 */
namespace EvdeRa.Analysis;

public enum MprAnalysisCoverageState
{
    Checked = 0,
    Inactive = 1,
    Excluded = 2,
    Partial = 3,
    Unavailable = 4,
    NotGeometric = 5,
}
