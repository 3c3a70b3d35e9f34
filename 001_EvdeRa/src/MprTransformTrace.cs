/*
 * Records one coordinate system that was applied, whether it was implicit, its reference field,
 * its definition and its local-to-side transform.
 */
namespace EvdeRa;
public sealed record MprTransformTrace(MprCoordinateSystemId CoordinateSystemId,MprCoordinateSystemKind CoordinateSystemKind,bool IsImplicit,MprField<MprCoordinateSystemId> ReferenceField,MprCoordinateSystem Definition,MprTransform3 LocalToSide);
