/*
 * Categories for a collision check: the relation found, why a check had no answer, and an internal
 * bounds status.
 */
namespace EvdeRa.Collision;

public enum CollisionRelation
{
    Unsupported,
    Separated,
    Touching,
    Overlapping
}

public enum CollisionUnsupportedReason
{
    InvalidGeometry,
    UnsupportedCombination,
    AxesNotAligned,
    NumericalFailure
}

internal enum BoundsStatus
{
    Valid,
    InvalidGeometry,
    NumericalFailure
}
