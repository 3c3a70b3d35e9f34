using EvdeRa.Collision;

namespace EvdeRa;

/// <summary>One clamp feature ready for workspace projection.</summary>
public sealed record MprClampGeometry(
    MprFeatureInstanceId Id,
    MprClampSlot Source,
    Point3? Position,
    RoundedRectanglePrism DisplayBody,
    MprProjectionState State,
    IReadOnlyList<MprDiagnostic> Diagnostics);

/// <summary>Clamping console geometry and diagnostics for a work plane read model.</summary>
public sealed record MprClampingConsoleGeometry(
    MprClampingConsole? Source,
    MprProjectionState State,
    IReadOnlyList<MprClampGeometry> Clamps,
    IReadOnlyList<MprDiagnostic> Diagnostics);
