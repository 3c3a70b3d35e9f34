/*
 * Classifies how pairs of solids relate and finds which bodies in a set touch or come close.
 * Evaluate checks that both shapes have usable bounds, then passes the pair to EvaluateValidated,
 * which tries the convex evaluator before the arc-sweep evaluator and turns a non-finite distance
 * into a numerical failure. Analyze computes bounds for every body, and ChooseSweep orders the
 * bodies along the axis that yields the fewest candidate pairs. Analyze then walks that order with
 * an active list of intervals that are still open. Each pair that survives the group and box
 * filters goes through EvaluateValidated, and the walk stops early, flagging the report as
 * truncated, once the pair-test or result limit is hit.
 */
namespace EvdeRa.Collision;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>Stateless pairwise collision evaluator.</summary>
public static class CollisionDetector
{
    /// <summary>Evaluates one supported solid pair.</summary>
    public static CollisionContact Evaluate(
        Solid first,
        Solid second,
        CollisionTolerance? tolerance = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        var validatedTolerance = tolerance ?? CollisionTolerance.Default;
        validatedTolerance.Validate();
        cancellationToken.ThrowIfCancellationRequested();

        // Only the status is needed here, so the computed bounds are discarded.
        var firstBounds = SolidBounds.GetStatus(
            first,
            validatedTolerance.Distance,
            out _);
        var secondBounds = SolidBounds.GetStatus(
            second,
            validatedTolerance.Distance,
            out _);
        // Invalid geometry is checked first, so a pair with one invalid body and one numerically
        // failing body reports InvalidGeometry.
        if (firstBounds == BoundsStatus.InvalidGeometry ||
            secondBounds == BoundsStatus.InvalidGeometry)
        {
            return CollisionContact.Unsupported(
                CollisionUnsupportedReason.InvalidGeometry);
        }

        if (firstBounds == BoundsStatus.NumericalFailure ||
            secondBounds == BoundsStatus.NumericalFailure)
        {
            return CollisionContact.Unsupported(
                CollisionUnsupportedReason.NumericalFailure);
        }

        return EvaluateValidated(
            first,
            second,
            validatedTolerance,
            cancellationToken);
    }

    /// <summary>Evaluates a pair whose bounds were already validated.</summary>
    private static CollisionContact EvaluateValidated(
        Solid first,
        Solid second,
        CollisionTolerance tolerance,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The arc-sweep evaluator runs only when the convex evaluator declines the pair, and
        // UnsupportedCombination results only when both decline.
        if (!ConvexContact.TryEvaluate(
                first,
                second,
                tolerance,
                out var contact) &&
            !ArcSweepContact.TryEvaluate(
                first,
                second,
                tolerance,
                out contact))
        {
            contact = CollisionContact.Unsupported(
                CollisionUnsupportedReason.UnsupportedCombination);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A contact with no distance passes through unchanged, while a NaN or infinite distance
        // replaces whatever relation was found with NumericalFailure.
        return contact.Distance is not { } distance || double.IsFinite(distance)
            ? contact
            : CollisionContact.Unsupported(
                CollisionUnsupportedReason.NumericalFailure);
    }

    /// <summary>Analyzes a finite collision population deterministically.</summary>
    public static CollisionReport Analyze(
        IReadOnlyList<CollisionBody> bodies,
        CollisionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bodies);
        var resolved = options ?? new();
        resolved.Validate();
        cancellationToken.ThrowIfCancellationRequested();

        // Copy once so no later enumerator iteration can observe mutation.
        var input = bodies.ToArray();
        var candidates = new List<(int Index, Aabb Bounds)>();
        var invalid = new List<int>();
        var maxScale = 0d;
        for (var index = 0; index < input.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null body aborts the whole analysis with an exception rather than being listed as
            // invalid.
            ArgumentNullException.ThrowIfNull(input[index]);
            var solid = input[index].Solid;
            var status = SolidBounds.GetStatus(
                solid,
                resolved.Tolerance.Distance,
                out var bounds);
            if (status == BoundsStatus.InvalidGeometry)
            {
                // Invalid bodies are recorded by input index but never enter the sweep, so they
                // appear in no pair.
                invalid.Add(index);
                continue;
            }

            if (status == BoundsStatus.NumericalFailure)
            {
                // The unbounded sentinel keeps the body in every spatial test;
                // its pairs are reported as numerical failures.
                bounds = Unbounded;
            }
            else
            {
                // The scale covers only bodies with usable bounds and stays 0 when there are none.
                maxScale = Math.Max(maxScale, ConvexContact.GetScale(solid));
            }
            candidates.Add((index, bounds));
        }

        var (scaledAbsolute, scaledRelative) = ConvexContact.GetTolerances(
            maxScale,
            resolved.Tolerance);
        // The same margin widens the interval pruning, the axis counting in ChooseSweep and the
        // box test, so pairs up to MaximumDistance apart plus the scaled tolerances survive until
        // exact evaluation.
        var sweepMargin = resolved.MaximumDistance +
            (scaledAbsolute + scaledRelative);
        var sweep = ChooseSweep(candidates, sweepMargin, cancellationToken);

        var active = new List<SweepItem>();
        var output = new List<CollisionPairContact>();
        var pairTests = 0;
        foreach (var item in sweep)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var span = CollectionsMarshal.AsSpan(active);
            // Entries still in reach slide toward the front in their sweep order, and the leftover
            // tail is cut off below. Sentinel items end at positive infinity and so are never
            // dropped.
            var write = 0;
            for (var read = 0; read < span.Length; read++)
            {
                // Starts are sorted: an item that ended before this start
                // cannot meet any later item.
                if (!(span[read].End + sweepMargin < item.Start))
                {
                    if (write != read)
                    {
                        span[write] = span[read];
                    }
                    write++;
                }
            }

            if (write < active.Count)
            {
                active.RemoveRange(write, active.Count - write);
            }

            var group = input[item.Index].GroupIndex;
            var activeSpan = CollectionsMarshal.AsSpan(active);
            for (var offset = 0; offset < activeSpan.Length; offset++)
            {
                ref readonly var previous = ref activeSpan[offset];
                cancellationToken.ThrowIfCancellationRequested();
                // The limit is checked before counting, so pairTests never exceeds MaxPairTests.
                // With a limit of 10, drawing an eleventh pair returns a truncated report with
                // pairTests equal to 10.
                if (pairTests >= resolved.MaxPairTests)
                {
                    return new(true, pairTests, invalid, output);
                }

                // Every pair drawn from the active list counts, including pairs then skipped by
                // group or by the box test.
                pairTests++;
                // A negative group index means no group, so such a body is compared with every
                // other body, even other bodies with negative indices.
                if (group >= 0 && input[previous.Index].GroupIndex == group)
                {
                    continue;
                }

                // The coordinate/active-set intervals are supersets; AABB is
                // the precise necessary spatial filter before any exact shape
                // evaluator runs.
                if (!previous.Bounds.Intersects(
                        item.Bounds,
                        sweepMargin))
                {
                    continue;
                }

                // Each pair is evaluated and reported with the smaller input index first,
                // whichever body came first in the sweep.
                var firstIndex = Math.Min(previous.Index, item.Index);
                var secondIndex = Math.Max(previous.Index, item.Index);
                // A pair that involves a sentinel body is reported as a numerical failure without
                // running any shape evaluator.
                var contact = previous.IsUnbounded ||
                    item.IsUnbounded
                        ? CollisionContact.Unsupported(
                            CollisionUnsupportedReason.NumericalFailure)
                        : EvaluateValidated(
                            input[firstIndex].Solid,
                            input[secondIndex].Solid,
                            resolved.Tolerance,
                            cancellationToken);
                // Separated pairs are kept only within MaximumDistance plus
                // the distance tolerance.
                if (contact.Relation == CollisionRelation.Separated &&
                    !(contact.Distance is { } distance &&
                        distance <= resolved.MaximumDistance +
                            resolved.Tolerance.Distance))
                {
                    continue;
                }
                // The result limit is checked only when a pair would be added. A report that holds
                // exactly MaxResults pairs is therefore flagged truncated only if another
                // qualifying pair turns up.
                if (output.Count >= resolved.MaxResults)
                {
                    return new(true, pairTests, invalid, output);
                }

                output.Add(new(firstIndex, secondIndex, contact));
            }

            // The item joins the active list only after its own comparisons, so it is never paired
            // with itself.
            active.Add(item);
        }

        return new(false, pairTests, invalid, output);
    }

    private static SweepItem[] ChooseSweep(
        List<(int Index, Aabb Bounds)> candidates,
        double margin,
        CancellationToken token)
    {
        // Zero or one candidate produces no pairs, so no axis comparison is made and the x axis is
        // used.
        if (candidates.Count <= 1)
        {
            token.ThrowIfCancellationRequested();
            if (candidates.Count == 0)
            {
                return [];
            }

            var (index, bounds) = candidates[0];
            return [new(
                index,
                bounds,
                bounds.Min.X,
                bounds.Max.X)];
        }

        // Try x, y and z; the axis with the fewest admissible pairs wins,
        // earlier axes on ties.
        var best = long.MaxValue;
        SweepItem[]? bestItems = null;
        SweepItem[]? scratchItems = null;
        // The ends are sorted apart from the items, so one forward pointer can count how many
        // earlier intervals have already closed.
        var ends = new double[candidates.Count];
        for (var axis = 0; axis < 3; axis++)
        {
            // The array that loses on one axis is reused on the next, so at most two arrays are
            // allocated.
            var items = scratchItems ?? new SweepItem[candidates.Count];
            for (var index = 0; index < candidates.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var (candidateIndex, bounds) = candidates[index];
                ends[index] = Coordinate(bounds.Max, axis);
                items[index] = new(
                    candidateIndex,
                    bounds,
                    Coordinate(bounds.Min, axis),
                    ends[index]);
            }

            // Equal starts are broken by input index, which makes the order and the analysis
            // results deterministic.
            Array.Sort(items, static (a, b) =>
                a.Start == b.Start
                    ? a.Index.CompareTo(b.Index)
                    : a.Start.CompareTo(b.Start));

            token.ThrowIfCancellationRequested();
            Array.Sort(ends);
            var first = 0;
            long admissible = 0;
            for (var index = 0; index < items.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                while (first < index &&
                    ends[first] + margin < items[index].Start)
                {
                    first++;
                }

                // index - first counts the earlier intervals still open, which is the number of
                // pair tests the sweep would make for this item. For x intervals [0,1], [0.5,3]
                // and [2,4] with margin 0, the counts are 0, 1 and 1, for a total of 2.
                admissible += index - first;
            }

            // An axis with no admissible pairs cannot be beaten, so it is returned without trying
            // the remaining axes.
            if (admissible == 0)
            {
                return items;
            }

            if (admissible < best)
            {
                scratchItems = bestItems;
                bestItems = items;
                best = admissible;
            }
            else
            {
                scratchItems = items;
            }
        }

        // Not null here: the first axis reaching this point has a count greater than 0, and that
        // count is below long.MaxValue, so it sets bestItems.
        return bestItems!;
    }

    /// <summary>
    /// Axis 0 selects x, axis 1 selects y, and any other value selects z.
    /// </summary>
    private static double Coordinate(Point3 point, int axis)
    {
        return axis switch
        {
            0 => point.X,
            1 => point.Y,
            _ => point.Z,
        };
    }

    /// <summary>
    /// Every coordinate is infinite, so a sentinel item starts before and ends after every finite
    /// interval on each axis.
    /// </summary>
    private static readonly Aabb Unbounded = new(
        new(
            double.NegativeInfinity,
            double.NegativeInfinity,
            double.NegativeInfinity),
        new(
            double.PositiveInfinity,
            double.PositiveInfinity,
            double.PositiveInfinity));

    /// <summary>
    /// Index points into the copied input, and Start and End are the box's extent on the axis
    /// chosen for the sweep.
    /// </summary>
    private readonly record struct SweepItem(
        int Index,
        Aabb Bounds,
        double Start,
        double End)
    {
        /// <summary>
        /// Sentinel items are recognised by their start of negative infinity, which the Unbounded
        /// box has on every axis.
        /// </summary>
        internal bool IsUnbounded => double.IsNegativeInfinity(Start);
    }
}
