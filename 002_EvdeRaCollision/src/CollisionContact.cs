/*
 * Describes one contact result; the Unsupported factory sets only the relation and reason, leaving
 * distance, points and direction null.
 */
namespace EvdeRa.Collision;

public sealed record CollisionContact(
    CollisionRelation Relation, double? Distance, Point3? FirstPoint = null, Point3? SecondPoint = null,
    Vector3? SeparationDirection = null, CollisionUnsupportedReason? UnsupportedReason = null)
{
    public static CollisionContact Unsupported(CollisionUnsupportedReason reason) => new(
        CollisionRelation.Unsupported, null, null, null, null, reason);
}
