/*
 * Batch checks map an evaluation context to a covariant, cancellable result.
 */
using System.Threading;

namespace EvdeRa.Analysis;

public interface IMprBatchCheck<out TResult>
{
    TResult Check(
        MprBatchEvaluationContext context,
        CancellationToken cancellationToken = default);
}
