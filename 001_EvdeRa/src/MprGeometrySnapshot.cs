/*
 * Defines a string snapshot identifier and a record that pairs one operation with its projection
 * state, feature instance ids and diagnostics.
 */
using System.Collections.Immutable;
using EvdeRa.Collision;

namespace EvdeRa;

public readonly record struct MprGeometrySnapshotId(string Value)
{
    public override string ToString() => Value;
}

public sealed record MprOperationProjection(MprOperation Operation, MprProjectionState State, IReadOnlyList<MprFeatureInstanceId> Instances, IReadOnlyList<MprDiagnostic> Diagnostics);
