/*
 * The part's per-group batch check: it resolves, within the group just evaluated, the operations
 * of every analysed pair whose material overlaps. Pass it to a batch as its evaluation, for
 * example MprBatch.AnalyzeAsync(directory, new MprOverlapCheck().Check).
 */
namespace EvdeRa.Analysis;

/// <summary>Overlapping material pairs of one batch group, resolved to their batch targets.</summary>
public sealed class MprOverlapCheck : IMprBatchCheck<IReadOnlyList<MprBatchTarget>>
{
    /// <summary>
    /// Both targets of each overlapping relation, in report and relation order; a target that no
    /// longer resolves against this group is left out.
    /// </summary>
    public IReadOnlyList<MprBatchTarget> Check(MprBatchEvaluationContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var targets = new List<MprBatchTarget>();
        foreach (var report in context.Reports)
            foreach (var relation in report.Relations.Where(item => item.HasOverlap))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (context.ResolveTarget(report, relation.First) is { } first) targets.Add(first);
                if (context.ResolveTarget(report, relation.Second) is { } second) targets.Add(second);
            }
        return targets.AsReadOnly();
    }
}
