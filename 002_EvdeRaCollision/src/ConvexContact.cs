/*
 * Classifies a pair of cylinders or rounded rectangular prisms as separated, touching or
 * overlapping by searching for the point of their Minkowski difference nearest the origin, built
 * from per-shape support points. TryEvaluate validates each solid and converts it into a
 * ConvexShape, then runs FindDistance on the shapes as given. When the gap clears the size-scaled
 * tolerance, it reports a separated contact with witness points. Otherwise it shrinks both shapes
 * inward by a margin and searches again: pairs whose shrunk interiors still meet count as
 * overlapping, the rest as touching. FindDistance keeps up to five support vertices in a stack
 * buffer, and TryFindClosest reduces them to the subset nearest the origin, compacting that subset
 * to the front of the buffer.
 */
using System;
using System.Runtime.CompilerServices;

namespace EvdeRa.Collision;

internal static partial class ConvexContact
{
    /// <summary>
    /// Bound on search steps per FindDistance call; running out yields a failed result, which
    /// TryEvaluate reports as a numerical failure.
    /// </summary>
    private const int MaxIterations = 64;

    /// <summary>
    /// Returns false with a null contact only when either solid is of a type other than the two
    /// handled; every other outcome, including invalid geometry or a failed search, returns true
    /// with a contact describing it.
    /// </summary>
    public static bool TryEvaluate(
        Solid first,
        Solid second,
        CollisionTolerance tolerance,
        out CollisionContact contact)
    {
        var firstSupported = IsSupported(first);
        var secondSupported = IsSupported(second);
        if (!firstSupported || !secondSupported)
        {
            contact = null;
            return false;
        }

        // TryCreate casts any non-cylinder to a prism, which holds only because of the type check
        // above.
        if (!ConvexShape.TryCreate(first, tolerance, out var firstShape) ||
            !ConvexShape.TryCreate(second, tolerance, out var secondShape))
        {
            contact = CollisionContact.Unsupported(CollisionUnsupportedReason.InvalidGeometry);
            return true;
        }

        // Tolerances follow the larger of the two shapes, measured from the raw inputs, so a small
        // part beside a large one gets the large one's tolerances.
        var scale = Math.Max(GetScale(first), GetScale(second));
        var (separatedTolerance, overlapTolerance) = GetTolerances(scale, tolerance);
        // The first search converges to the tighter overlap tolerance.
        var initial = FindDistance(firstShape, secondShape, overlapTolerance);
        if (!initial.Success)
        {
            contact = CollisionContact.Unsupported(CollisionUnsupportedReason.NumericalFailure);
            return true;
        }

        // With scale 1 and tolerance.Distance 1e-6 the tolerances are 1e-6 and 1e-9, so only a gap
        // above 1.000001e-6 counts as separated; anything nearer goes on to the interior test.
        if (initial.Distance > separatedTolerance + overlapTolerance)
        {
            var witnessDifference = initial.SecondPoint - initial.FirstPoint;
            // The normal points from the first witness point to the second; when they nearly
            // coincide it is left null rather than dividing by a tiny length.
            Vector3? normal = witnessDifference.Length > overlapTolerance
                ? witnessDifference / witnessDifference.Length
                : null;
            contact = new CollisionContact(
                CollisionRelation.Separated,
                initial.Distance,
                initial.FirstPoint,
                initial.SecondPoint,
                normal);
            return true;
        }

        // Each shape is offset inward by margin, so the shrunk interiors still meet only when the
        // originals interpenetrate by roughly two margins or more. In the example above margin is
        // 2e-6, as twice the separated tolerance exceeds the 1e-12 relative floor.
        var margin = Math.Max(separatedTolerance * 2, scale * 1e-12);
        // If either shape is too thin to shrink by margin, no interior test is possible and the
        // pair is reported as touching.
        if (!firstShape.TryShrink(margin, out var shrunkFirst) ||
            !secondShape.TryShrink(margin, out var shrunkSecond))
        {
            contact = Touching(initial);
            return true;
        }

        var interior = FindDistance(shrunkFirst, shrunkSecond, overlapTolerance);
        if (!interior.Success)
        {
            contact = CollisionContact.Unsupported(CollisionUnsupportedReason.NumericalFailure);
            return true;
        }

        // Overlap reports zero distance and keeps the witness points of the first search, not
        // those of the shrunk shapes.
        contact = interior.Distance <= overlapTolerance
            ? new CollisionContact(CollisionRelation.Overlapping, 0, initial.FirstPoint, initial.SecondPoint)
            : Touching(initial);
        return true;
    }

    /// <summary>
    /// Characteristic size: the larger of a cylinder's axis length and diameter, or a prism's
    /// largest dimension. Other solids give 0, a case TryEvaluate never reaches because it rejects
    /// them first.
    /// </summary>
    internal static double GetScale(Solid solid) => solid switch
    {
        Cylinder cylinder => Math.Max((cylinder.End - cylinder.Start).Length, 2 * cylinder.Radius),
        RoundedRectanglePrism prism => Math.Max(
            Math.Max(prism.Length, prism.Width), prism.Depth),
        _ => 0
    };

    /// <summary>
    /// For scale 1000 and tolerance.Distance 1e-6 this gives 4e-6 and 1e-9: the relative floor wins
    /// for the first, the caller's value times 0.001 for the second.
    /// </summary>
    internal static (double Separated, double Overlap) GetTolerances(double scale, CollisionTolerance tolerance)
    {
        // Use an upward-only minimum relative to distinct input geometry, with
        // a smaller relative floor for mutually touching convex contacts.
        return (
            Math.Max(tolerance.Distance, scale * 4e-9),
            Math.Max(tolerance.Distance * 0.001, scale * 1e-13));
    }

    /// <summary>
    /// Outcome of one search: the gap between the shapes (0 when within tolerance) and a witness
    /// point on each shape.
    /// </summary>
    private readonly record struct ConvexDistanceResult(
        bool Success,
        double Distance,
        Point3 FirstPoint,
        Point3 SecondPoint)
    {
        public static ConvexDistanceResult Failed { get; } = new(false, 0, default, default);
    }

    private static bool IsSupported(Solid solid) =>
        solid is Cylinder or RoundedRectanglePrism;

    private static CollisionContact Touching(ConvexDistanceResult distance) => new(
        CollisionRelation.Touching, 0, distance.FirstPoint, distance.SecondPoint);

    /// <summary>
    /// Finds the point of the Minkowski difference (first minus second) nearest the origin, whose
    /// distance to the origin is the gap between the shapes. Each step adds the support vertex
    /// toward the origin, then keeps only the vertex subset spanning the nearest point.
    /// </summary>
    private static ConvexDistanceResult FindDistance(
        in ConvexShape first,
        in ConvexShape second,
        double tolerance)
    {
        var initialDirection = second.Center - first.Center;
        if (!double.IsFinite(initialDirection.Length))
        {
            return ConvexDistanceResult.Failed;
        }

        // Coinciding centers give no usable direction, and Support divides by the direction's
        // length, so a fixed axis is used instead.
        if (initialDirection.Length <= tolerance)
        {
            initialDirection = new Vector3(1, 0, 0);
        }

        // Five slots: TryFindClosest leaves at most four vertices, and each iteration appends one
        // more before reducing again.
        Span<SupportVertex> simplex = stackalloc SupportVertex[5];
        var count = 1;
        simplex[0] = Support(first, second, initialDirection);
        if (!TryFindClosest(simplex, ref count, out var closest))
        {
            return ConvexDistanceResult.Failed;
        }

        for (var iteration = 0; iteration < MaxIterations; iteration++)
        {
            var distance = Math.Sqrt(Math.Max(0, closest.DistanceSquared));
            // A distance within tolerance means the origin lies in or on the difference, so the
            // shapes touch or overlap and the gap is reported as 0.
            if (distance <= tolerance)
            {
                return Result(closest, 0);
            }

            var direction = Negate(closest.Point);
            var support = Support(first, second, direction);
            // direction is not normalized and its length equals distance, so this dot product is
            // the progress toward the origin multiplied by distance.
            var distanceImprovement = Dot(support.Difference - closest.Point, direction);
            // Scales the tolerance by the same factor. Because distance exceeds tolerance here,
            // the max picks direction.Length, and the test below amounts to unit-direction
            // progress of at most tolerance. At distance 2 and tolerance 1e-6, for instance, the
            // improvement is compared with 2e-6.
            var supportTolerance = tolerance * Math.Max(tolerance, direction.Length);
            if (distanceImprovement <= supportTolerance ||
                ContainsSupport(simplex[..count], support.Difference, tolerance))
            {
                return Result(closest, distance);
            }

            simplex[count++] = support;
            if (!TryFindClosest(simplex, ref count, out var refined))
            {
                return ConvexDistanceResult.Failed;
            }

            // A refined point that is not closer, and is farther by no more than the squared
            // support tolerance, ends the search with the previous result; a larger increase falls
            // through and becomes the new closest point.
            if (refined.DistanceSquared >= closest.DistanceSquared &&
                refined.DistanceSquared - closest.DistanceSquared <= supportTolerance * supportTolerance)
            {
                return Result(closest, distance);
            }

            closest = refined;
        }

        return ConvexDistanceResult.Failed;
    }

    private static ConvexDistanceResult Result(in SimplexClosest closest, double distance) => new(
        true,
        distance,
        closest.FirstPoint,
        closest.SecondPoint);

    /// <summary>
    /// Support point of the Minkowski difference: the farthest point of first along direction minus
    /// the farthest point of second against it. Both shape points are kept for rebuilding witness
    /// points. Callers must pass a nonzero direction because it is normalized here.
    /// </summary>
    private static SupportVertex Support(
        in ConvexShape first,
        in ConvexShape second,
        Vector3 direction)
    {
        direction /= direction.Length;
        var firstPoint = first.Support(direction);
        var secondPoint = second.Support(Negate(direction));
        return new SupportVertex(firstPoint - secondPoint, firstPoint, secondPoint);
    }

    /// <summary>
    /// Tries every nonempty subset of up to four current vertices, with bit k of mask selecting
    /// vertex k, and keeps the projection nearest the origin; five vertices give 31 masks, one of
    /// which is skipped. On success the winning subset moves to the front of simplex and count
    /// becomes its size. It fails only when no subset yields a finite projection.
    /// </summary>
    private static bool TryFindClosest(
        Span<SupportVertex> simplex,
        ref int count,
        out SimplexClosest closest)
    {
        var best = default(ClosestCandidate);
        var indices = new SubsetIndices();
        // indices and weights are reused for every mask; storing them in a ClosestCandidate copies
        // the inline arrays by value, so later masks cannot overwrite the best one.
        var weights = new SubsetWeights();
        var subsetCount = 1 << count;
        for (var mask = 1; mask < subsetCount; mask++)
        {
            var subsetSize = System.Numerics.BitOperations.PopCount((uint)mask);
            if (subsetSize > 4)
            {
                continue;
            }

            var index = 0;
            // Clearing the lowest set bit each pass lists selected positions in ascending order;
            // mask 0b1011, for instance, gives 0, 1, 3.
            for (var bits = (uint)mask; bits != 0; bits &= bits - 1)
            {
                indices[index++] = System.Numerics.BitOperations.TrailingZeroCount(bits);
            }

            if (TryProjectSubset(simplex, ((ReadOnlySpan<int>)indices)[..subsetSize], weights, out var point))
            {
                var distanceSquared = Dot(point, point);
                if (double.IsFinite(distanceSquared) &&
                    (best.Count == 0 || distanceSquared < best.DistanceSquared))
                {
                    best = new ClosestCandidate(indices, weights, subsetSize, point, distanceSquared);
                }
            }
        }

        if (best.Count == 0)
        {
            closest = default;
            return false;
        }

        closest = BuildClosest(simplex, best);
        count = best.Count;
        return true;
    }

    /// <summary>
    /// Builds witness points by weighting each subset vertex's two shape points by its weight over
    /// the weight sum, and moves the subset's vertices to the front of simplex.
    /// </summary>
    private static SimplexClosest BuildClosest(Span<SupportVertex> simplex, in ClosestCandidate projection)
    {
        var weights = projection.Weights;
        var indices = projection.Indices;
        var accepted = 0.0;
        for (var index = 0; index < projection.Count; index++)
        {
            accepted += weights[index];
        }

        var firstX = 0.0;
        var firstY = 0.0;
        var firstZ = 0.0;
        var secondX = 0.0;
        var secondY = 0.0;
        var secondZ = 0.0;
        for (var index = 0; index < projection.Count; index++)
        {
            var vertex = simplex[indices[index]];
            // Positions arrive in ascending order, so indices[index] is never below index, and
            // in-place compaction never overwrites a vertex still to be read.
            simplex[index] = vertex;
            // Dividing by the sum keeps the witness points a proper average even if the weights do
            // not add to exactly 1.
            var normalized = weights[index] / accepted;
            firstX += vertex.FirstPoint.X * normalized;
            firstY += vertex.FirstPoint.Y * normalized;
            firstZ += vertex.FirstPoint.Z * normalized;
            secondX += vertex.SecondPoint.X * normalized;
            secondY += vertex.SecondPoint.Y * normalized;
            secondZ += vertex.SecondPoint.Z * normalized;
        }

        return new SimplexClosest(
            projection.Point,
            projection.DistanceSquared,
            new Point3(firstX, firstY, firstZ),
            new Point3(secondX, secondY, secondZ));
    }

    /// <summary>
    /// Selects the projection by subset size; sizes outside 1 to 4 fail with a default point.
    /// </summary>
    private static bool TryProjectSubset(
        ReadOnlySpan<SupportVertex> vertices,
        ReadOnlySpan<int> indices,
        Span<double> weights,
        out Vector3 point) => indices.Length switch
    {
        1 => ProjectPoint(vertices, indices, weights, out point),
        2 => ProjectSegment(vertices, indices, weights, out point),
        3 => ProjectTriangle(vertices, indices, weights, out point),
        4 => ProjectTetrahedron(vertices, indices, weights, out point),
        _ => FailProjection(out point)
    };

    private static bool FailProjection(out Vector3 point)
    {
        point = default;
        return false;
    }

    private static double Dot(Vector3 left, Vector3 right) =>
        left.X * right.X + left.Y * right.Y + left.Z * right.Z;

    private static Vector3 Cross(Vector3 left, Vector3 right) => new(
        left.Y * right.Z - left.Z * right.Y,
        left.Z * right.X - left.X * right.Z,
        left.X * right.Y - left.Y * right.X);

    private static Vector3 Negate(Vector3 vector) => new(-vector.X, -vector.Y, -vector.Z);

    private static bool IsFinite(Point3 point) =>
        double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);

    /// <summary>
    /// A Minkowski difference vertex with the two shape points that produced it, so witness points
    /// can be rebuilt from weights.
    /// </summary>
    private readonly record struct SupportVertex(
        Vector3 Difference,
        Point3 FirstPoint,
        Point3 SecondPoint);

    private readonly record struct SimplexClosest(
        Vector3 Point,
        double DistanceSquared,
        Point3 FirstPoint,
        Point3 SecondPoint);

    /// <summary>
    /// Holds the vertex positions of one subset; only the first Count entries of a candidate are
    /// meaningful.
    /// </summary>
    [InlineArray(4)]
    private struct SubsetIndices
    {
        private int _element0;
    }

    /// <summary>
    /// One weight per subset vertex, filled by the projection and read by BuildClosest as mixing
    /// factors.
    /// </summary>
    [InlineArray(4)]
    private struct SubsetWeights
    {
        private double _element0;
    }
    /// <summary>
    /// Best subset so far; the default value, with Count 0, means none has been found yet.
    /// </summary>
    private readonly record struct ClosestCandidate(
        SubsetIndices Indices,
        SubsetWeights Weights,
        int Count,
        Vector3 Point,
        double DistanceSquared);

    private enum ConvexShapeKind
    {
        Cylinder,
        RoundedRectanglePrism
    }

    /// <summary>
    /// A validated solid in one common form. For a cylinder, Start and End are the axis endpoints
    /// and FirstAxis is the unit axis. For a prism, Start and End are the centers of its two faces,
    /// and the three axes are unit directions along length, width and depth.
    /// </summary>
    private readonly struct ConvexShape
    {
        private ConvexShape(
            ConvexShapeKind kind,
            Point3 start,
            Point3 end,
            Vector3 firstAxis,
            Vector3 secondAxis,
            Vector3 depthAxis,
            double length,
            double width,
            double depth,
            double radius)
        {
            Kind = kind;
            Start = start;
            End = end;
            FirstAxis = firstAxis;
            SecondAxis = secondAxis;
            DepthAxis = depthAxis;
            Length = length;
            Width = width;
            Depth = depth;
            Radius = radius;
            Center = kind == ConvexShapeKind.Cylinder
                ? Midpoint(start, end)
                : start + depthAxis * (depth / 2);
        }

        public ConvexShapeKind Kind { get; }
        public Point3 Start { get; }
        public Point3 End { get; }
        public Point3 Center { get; }
        public Vector3 FirstAxis { get; }
        public Vector3 SecondAxis { get; }
        public Vector3 DepthAxis { get; }
        public double Length { get; }
        public double Width { get; }
        public double Depth { get; }
        public double Radius { get; }

        /// <summary>
        /// Rejects non-finite values, non-positive sizes, near-zero axes, a corner radius out of
        /// range by more than tolerance.Distance, and prism axes whose pairwise dot products exceed
        /// tolerance.Direction. The axes are then used normalized but not orthogonalized.
        /// </summary>
        public static bool TryCreate(
            Solid solid,
            CollisionTolerance tolerance,
            out ConvexShape shape)
        {
            if (solid is Cylinder cylinder)
            {
                var axis = cylinder.End - cylinder.Start;
                var length = axis.Length;
                if (!IsFinite(cylinder.Start) || !IsFinite(cylinder.End) ||
                    !double.IsFinite(cylinder.Radius) || cylinder.Radius <= 0 ||
                    !double.IsFinite(length) || length <= 1e-12)
                {
                    shape = default;
                    return false;
                }

                shape = Cylinder(cylinder.Start, cylinder.End, axis / length, length, cylinder.Radius);
                return true;
            }

            var prism = (RoundedRectanglePrism)solid;
            if (!IsFinite(prism.StartCenter) ||
                !TryNormalize(prism.LengthDirection, out var lengthAxis) ||
                !TryNormalize(prism.WidthDirection, out var widthAxis) ||
                !TryNormalize(prism.DepthDirection, out var depthAxis) ||
                !double.IsFinite(prism.Length) || !double.IsFinite(prism.Width) ||
                !double.IsFinite(prism.Depth) || !double.IsFinite(prism.CornerRadius) ||
                prism.Length <= 0 || prism.Width <= 0 || prism.Depth <= 0 ||
                prism.CornerRadius < -tolerance.Distance ||
                prism.CornerRadius > Math.Min(prism.Length, prism.Width) / 2 + tolerance.Distance ||
                Math.Abs(Dot(lengthAxis, widthAxis)) > tolerance.Direction ||
                Math.Abs(Dot(lengthAxis, depthAxis)) > tolerance.Direction ||
                Math.Abs(Dot(widthAxis, depthAxis)) > tolerance.Direction)
            {
                shape = default;
                return false;
            }

            // A slightly out-of-range corner radius is clamped. Length 4, width 2 and radius
            // 1.0000001 with a 1e-6 distance tolerance, for instance, passes the check and is
            // stored as 1.
            shape = Prism(
                prism.StartCenter,
                lengthAxis,
                widthAxis,
                depthAxis,
                prism.Length,
                prism.Width,
                prism.Depth,
                Math.Clamp(prism.CornerRadius, 0, Math.Min(prism.Length, prism.Width) / 2));
            return true;
        }

        public Point3 Support(Vector3 direction)
        {
            if (Kind == ConvexShapeKind.Cylinder)
            {
                // Picks the end cap facing direction, or the axis midpoint when direction is
                // perpendicular to the axis within 1e-15.
                var sign = Dot(direction, FirstAxis);
                var endpoint = sign > 1e-15 ? End
                    : sign < -1e-15 ? Start
                    : Center;
                // With a unit axis this double cross product equals direction minus its component
                // along the axis, and stepping Radius along it reaches the rim; a direction along
                // the axis leaves no radial part and returns the cap center.
                var radialComponent = Cross(FirstAxis, Cross(direction, FirstAxis));
                return radialComponent.Length > 1e-15
                    ? endpoint + radialComponent / radialComponent.Length * Radius
                    : endpoint;
            }

            // Takes the far face when the depth component is nonnegative, then the corner of the
            // inner rectangle (half sizes reduced by the corner radius) in the direction's
            // quadrant.
            var point = Start + DepthAxis * (Dot(direction, DepthAxis) >= 0 ? Depth : 0);
            var innerLength = Math.Max(0, Length / 2 - Radius);
            var innerWidth = Math.Max(0, Width / 2 - Radius);
            point += FirstAxis * (Dot(direction, FirstAxis) >= 0 ? innerLength : -innerLength);
            point += SecondAxis * (Dot(direction, SecondAxis) >= 0 ? innerWidth : -innerWidth);

            // Adds the corner radius along the in-plane part of direction, which rounds the
            // corners; a direction along the depth axis returns the inner corner itself.
            var normalComponent = direction - DepthAxis * Dot(direction, DepthAxis);
            return normalComponent.Length > 1e-15
                ? point + normalComponent / normalComponent.Length * Radius
                : point;
        }

        /// <summary>
        /// Offsets the shape inward by margin on every side; fails when a dimension would not stay
        /// positive.
        /// </summary>
        public bool TryShrink(double margin, out ConvexShape shape)
        {
            if (Kind == ConvexShapeKind.Cylinder)
            {
                if (Radius <= margin || Length <= margin * 2)
                {
                    shape = default;
                    return false;
                }

                // Both ends move inward along the axis, so length drops by twice margin while
                // radius drops by margin.
                var start = Start + FirstAxis * margin;
                var end = End + FirstAxis * -margin;
                shape = Cylinder(start, end, FirstAxis, Length - margin * 2, Radius - margin);
                return true;
            }

            if (Length <= margin * 2 || Width <= margin * 2 || Depth <= margin * 2)
            {
                shape = default;
                return false;
            }

            // Each dimension loses twice margin and the radius loses margin, so the inner
            // rectangle is unchanged while the radius is at least margin. With length 10, radius 2
            // and margin 0.5, for instance, the inner half length is 3 both before and after.
            shape = Prism(
                Start + DepthAxis * margin,
                FirstAxis,
                SecondAxis,
                DepthAxis,
                Length - margin * 2,
                Width - margin * 2,
                Depth - margin * 2,
                Math.Max(0, Radius - margin));
            return true;
        }

        private static ConvexShape Cylinder(
            Point3 start,
            Point3 end,
            Vector3 axis,
            double length,
            double radius) => new(
            ConvexShapeKind.Cylinder,
            start,
            end,
            axis,
            default,
            default,
            length,
            0,
            0,
            radius);

        private static ConvexShape Prism(
            Point3 start,
            Vector3 lengthAxis,
            Vector3 widthAxis,
            Vector3 depthAxis,
            double length,
            double width,
            double depth,
            double radius) => new(
            ConvexShapeKind.RoundedRectanglePrism,
            start,
            start + depthAxis * depth,
            lengthAxis,
            widthAxis,
            depthAxis,
            length,
            width,
            depth,
            radius);

        /// <summary>
        /// Halving before adding keeps large finite coordinates from overflowing to infinity in the
        /// sum.
        /// </summary>
        private static Point3 Midpoint(Point3 first, Point3 second) => new(
            first.X / 2 + second.X / 2,
            first.Y / 2 + second.Y / 2,
            first.Z / 2 + second.Z / 2);

        private static bool TryNormalize(Vector3 vector, out Vector3 normalized)
        {
            var length = vector.Length;
            if (!double.IsFinite(length) || length <= 1e-12)
            {
                normalized = default;
                return false;
            }

            normalized = vector / length;
            return true;
        }
    }
}
