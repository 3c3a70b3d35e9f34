namespace EvdeRa;

/// <summary>
/// Identifies how a standardized ACIS body references its two contour terminal coedges.
/// </summary>
public enum MprContourEndpointStrategy
{
    /// <summary>
    /// Uses the output coedge of the first and last straight contour edge.
    /// </summary>
    MaterializedProjection,

    /// <summary>Uses direction-compatible coordinate commands at the zero-based contour indices.</summary>
    CommandCoordinates,
}
