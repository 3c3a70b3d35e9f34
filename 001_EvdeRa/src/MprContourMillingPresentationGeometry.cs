using System.Collections.Generic;

namespace EvdeRa;

/// <summary>Programming geometry shared by the visual and contracted G-code paths.</summary>
public sealed record MprContourMillingProgrammingGeometry(
    IReadOnlyList<MprContourSegment> PathSegments,
    MprContourMillingPathState PathState,
    MprContourTraversalDirection TraversalDirection,
    double? LocalToolTipZ) : MprProgrammingGeometry
{
}

/// <summary>
/// Complete presentation geometry consisting of programmed and tool-center paths.
/// </summary>
public sealed record MprContourMillingPresentationGeometry(
    IReadOnlyList<MprContourSegment> ProgrammedPathSegments,
    IReadOnlyList<MprContourSegment> ToolCenterPathSegments,
    MprContourMillingCompensationState CompensationState) : MprPresentationGeometry;
