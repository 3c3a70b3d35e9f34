/*
 * Holds the modelled material volume's state, coverage, solid components and optional reason. The
 * constructor copies the component list into a read-only array, so later changes to the caller's
 * list do not show here. It also derives a reason code from the state when none is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvdeRa;

public sealed class MprMaterialVolume
{
    internal MprMaterialVolume(
        MprMaterialVolumeState state,
        MprMaterialCoverage coverage,
        IReadOnlyList<MprSolidComponent> components,
        string? reason = null,
        string? reasonCode = null)
    {
        State = state;
        Coverage = coverage;
        Components = Array.AsReadOnly(components.ToArray());
        Reason = reason;
        // Unavailable maps to MPR_MATERIAL_UNAVAILABLE and Approximate maps to
        // MPR_MATERIAL_APPROXIMATE; any other state keeps null, and a passed code takes
        // precedence.
        ReasonCode = reasonCode ?? (state == MprMaterialVolumeState.Unavailable
            ? "MPR_MATERIAL_UNAVAILABLE"
            : state == MprMaterialVolumeState.Approximate ? "MPR_MATERIAL_APPROXIMATE" : null);
    }

    public MprMaterialVolumeState State { get; }
    public MprMaterialCoverage Coverage { get; }
    public IReadOnlyList<MprSolidComponent> Components { get; }
    public string? Reason { get; }
    public string? ReasonCode { get; }

    internal static MprMaterialVolume Unavailable(string reason) => new(
        MprMaterialVolumeState.Unavailable,
        MprMaterialCoverage.Unavailable,
        Array.Empty<MprSolidComponent>(),
        reason);
}
