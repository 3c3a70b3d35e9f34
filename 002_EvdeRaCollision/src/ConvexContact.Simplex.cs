/*
 * The subset projections of ConvexContact's distance search. Each gives the point of its vertex
 * subset nearest the origin when that point lies inside the subset (all barycentric weights at
 * least 0); otherwise, or when the subset is degenerate, it fails and a smaller subset covers it.
 */
namespace EvdeRa.Collision;

internal static partial class ConvexContact
{
    private static bool ProjectPoint(ReadOnlySpan<SupportVertex> vertices, ReadOnlySpan<int> indices, Span<double> weights, out Vector3 point) =>
        ProjectAffine(vertices, indices, weights, out point);

    private static bool ProjectSegment(ReadOnlySpan<SupportVertex> vertices, ReadOnlySpan<int> indices, Span<double> weights, out Vector3 point) =>
        ProjectAffine(vertices, indices, weights, out point);

    private static bool ProjectTriangle(ReadOnlySpan<SupportVertex> vertices, ReadOnlySpan<int> indices, Span<double> weights, out Vector3 point) =>
        ProjectAffine(vertices, indices, weights, out point);

    private static bool ProjectTetrahedron(ReadOnlySpan<SupportVertex> vertices, ReadOnlySpan<int> indices, Span<double> weights, out Vector3 point) =>
        ProjectAffine(vertices, indices, weights, out point);

    /// <summary>True when the support point repeats a vertex of the simplex within the tolerance.</summary>
    private static bool ContainsSupport(ReadOnlySpan<SupportVertex> simplex, Vector3 support, double tolerance)
    {
        foreach (var vertex in simplex)
        {
            if ((vertex.Difference - support).Length <= tolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Solves the normal equations of the affine hull (edges from the first vertex) for the point
    /// nearest the origin, by Gaussian elimination with partial pivoting.
    /// </summary>
    private static bool ProjectAffine(ReadOnlySpan<SupportVertex> vertices, ReadOnlySpan<int> indices, Span<double> weights, out Vector3 point)
    {
        var origin = vertices[indices[0]].Difference;
        var size = indices.Length - 1;
        Span<Vector3> edges = stackalloc Vector3[3];
        Span<double> matrix = stackalloc double[12];
        for (var row = 0; row < size; row++)
        {
            edges[row] = vertices[indices[row + 1]].Difference - origin;
        }

        var diagonalProduct = 1.0;
        for (var row = 0; row < size; row++)
        {
            for (var column = 0; column < size; column++)
            {
                matrix[row * 4 + column] = Dot(edges[row], edges[column]);
            }

            matrix[row * 4 + 3] = -Dot(edges[row], origin);
            diagonalProduct *= matrix[row * 4 + row];
        }

        var determinant = 1.0;
        for (var pivot = 0; pivot < size; pivot++)
        {
            var best = pivot;
            for (var row = pivot + 1; row < size; row++)
            {
                if (Math.Abs(matrix[row * 4 + pivot]) > Math.Abs(matrix[best * 4 + pivot]))
                {
                    best = row;
                }
            }

            if (best != pivot)
            {
                for (var column = 0; column < 4; column++)
                {
                    (matrix[pivot * 4 + column], matrix[best * 4 + column]) = (matrix[best * 4 + column], matrix[pivot * 4 + column]);
                }
            }

            determinant *= matrix[pivot * 4 + pivot];
            // The Gram determinant never exceeds the product of its diagonal; a tiny ratio means
            // the subset spans less than its size.
            if (!(Math.Abs(determinant) > diagonalProduct * 1e-12))
            {
                point = default;
                return false;
            }

            for (var row = pivot + 1; row < size; row++)
            {
                var factor = matrix[row * 4 + pivot] / matrix[pivot * 4 + pivot];
                for (var column = pivot; column < 4; column++)
                {
                    matrix[row * 4 + column] -= factor * matrix[pivot * 4 + column];
                }
            }
        }

        var rest = 1.0;
        point = origin;
        for (var row = size - 1; row >= 0; row--)
        {
            var value = matrix[row * 4 + 3];
            for (var column = row + 1; column < size; column++)
            {
                value -= matrix[row * 4 + column] * weights[column + 1];
            }

            weights[row + 1] = value / matrix[row * 4 + row];
            rest -= weights[row + 1];
            point += edges[row] * weights[row + 1];
        }

        weights[0] = rest;
        for (var index = 0; index <= size; index++)
        {
            if (!(weights[index] >= 0))
            {
                return false;
            }
        }

        return double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
    }
}
