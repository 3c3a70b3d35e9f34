/*
 * Groups search settings in a record with init-only properties; Validate throws on a negative or
 * non-finite distance, a null or invalid tolerance, or non-positive limits.
 */
namespace EvdeRa.Collision;

public sealed record CollisionOptions
{
    public double MaximumDistance { get; init; }
    public CollisionTolerance Tolerance { get; init; } = CollisionTolerance.Default;
    public int MaxPairTests { get; init; } = 2_000_000;
    public int MaxResults { get; init; } = 100_000;

    public void Validate()
    {
        // IsFinite is needed because NaN fails the negative test.
        if (!double.IsFinite(MaximumDistance) || MaximumDistance < 0) {
            throw new ArgumentOutOfRangeException(nameof(MaximumDistance));
        }

        ArgumentNullException.ThrowIfNull(Tolerance);
        Tolerance.Validate();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxPairTests);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxResults);
    }
}
