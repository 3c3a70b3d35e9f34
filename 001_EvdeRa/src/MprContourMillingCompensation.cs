using System;
using System.Collections.Generic;
using System.Linq;
using EvdeRa.Collision;

namespace EvdeRa;

/// <summary>
/// Programmed and tool-center paths for one contour entity.
/// </summary>
public sealed record MprContourMillingCompensation(
    MprContourMillingCompensationState State,
    MprTrimmingProcessingSide ProcessingSide,
    string RequestedToolNumber,
    MprTool? Tool,
    IReadOnlyList<MprContourSegment> ToolCenterPathSegments,
    string? Reason = null)
{
    /// <summary>The complete MPR tool number, including any disambiguating suffix.</summary>
    public string ToolNumber => Tool?.Number ?? RequestedToolNumber;

    /// <summary>Radius of the matched complete tool, when one is specified.</summary>
    public double? ToolRadius => Tool?.Radius;
}

/// <summary>Axial evaluation of the tool tips at one contour station.</summary>
public sealed record MprContourMillingAxialProfile(
    double? LocalToolTipZ,
    double? SideToolTipZ,
    double? BoardThickness,
    MprContourMillingAxialState State,
    string? Diagnostic = null)
{
    /// <summary>Depth reached below the original upper workpiece face.</summary>
    public double? DepthBelowTop =>
        SideToolTipZ is null || BoardThickness is null
            ? null
            : Math.Max(0, BoardThickness.Value - SideToolTipZ.Value);

    /// <summary>Lower machine-coordinate limit of material engagement.</summary>
    public double? MaterialBottomZ =>
        State switch
        {
            MprContourMillingAxialState.TopSurface => BoardThickness,
            MprContourMillingAxialState.PartialDepth => SideToolTipZ,
            MprContourMillingAxialState.FullThickness
                or MprContourMillingAxialState.ThroughBottom => 0,
            _ => null
        };

    /// <summary>Upper machine-coordinate limit of material engagement.</summary>
    public double? MaterialTopZ =>
        State is MprContourMillingAxialState.TopSurface
            or MprContourMillingAxialState.PartialDepth
            or MprContourMillingAxialState.FullThickness
            or MprContourMillingAxialState.ThroughBottom
                ? BoardThickness
                : null;

    /// <summary>Vertical amount over which the cutter can touch material.</summary>
    public double? MaterialEngagementDepth =>
        MaterialBottomZ is null || MaterialTopZ is null
            ? null
            : Math.Max(0, MaterialTopZ.Value - MaterialBottomZ.Value);

    /// <summary>Extra descent below the workpiece bottom.</summary>
    public double? BottomOvertravel => SideToolTipZ is null
        ? null
        : Math.Max(0, -SideToolTipZ.Value);
}
