/*
 * Describes one contact result; the Unsupported factory sets only the relation and reason, leaving
 * distance, points and direction null.
 */
namespace EvdeRa.Collision;

public sealed record CollisionContact(
    CollisionRelation Relation, double? Distance, Point3? FirstPoint, Point3? SecondPoint,
    Vector3? SeparationDirection, CollisionUnsupportedReason? UnsupportedReason)
{
    public static CollisionContact Unsupported(CollisionUnsupportedReason reason) => new(
        CollisionRelation.Unsupported, null, null, null, null, reason);
}
