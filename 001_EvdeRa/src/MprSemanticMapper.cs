/*
 * Builds the typed view of a parsed document in one pass. The workpiece comes from the first
 * workpiece macro, the operations come from a per-macro switch on the standard id, and coordinate
 * systems and contours come from their own mappers. The drilling list is filtered from the same
 * operations array, so it holds the same instances in document order.
 */
namespace EvdeRa;

internal sealed record MprSemanticDocument(
    MprWorkpiece? Workpiece,
    IReadOnlyList<MprOperation> Operations,
    IReadOnlyList<MprDrillingOperation> DrillingOperations,
    IReadOnlyList<MprCoordinateSystem> CoordinateSystems,
    IReadOnlyList<MprContour> Contours);

internal static class MprSemanticMapper
{
    public static MprSemanticDocument Map(MprDocument document)
    {
        // Only the first workpiece macro counts; Workpiece stays null when there is none.
        var workpieceSource = document.Macros.FirstOrDefault(source => source.Definition?.StandardId == MprStandardMacroId.Workpiece);
        var workpiece = workpieceSource is null ? null : new MprWorkpiece(document, workpieceSource);
        // Macros whose id has no typed class map to null and are dropped here, so Operations can
        // be shorter than Macros while keeping their relative order.
        var operations = document.Macros
            .Select(source => MapOperation(document, source))
            .Where(operation => operation is not null)
            .Cast<MprOperation>()
            .ToArray();
        var drillingOperations = MprSnapshotList.ToSnapshotList(operations.OfType<MprDrillingOperation>());
        var coordinateSystems = MprCoordinateSemanticMapper.Map(document);
        var contours = MprContourSemanticMapper.Map(document);
        return new(
            workpiece,
            MprSnapshotList.FromOwnedArray(operations),
            drillingOperations,
            coordinateSystems,
            contours);
    }

    /// <summary>
    /// Sections without a definition, the workpiece itself, and the listed edge, from-below and
    /// single-clamp ids all yield null.
    /// </summary>
    private static MprOperation? MapOperation(MprDocument document, MprMacroSection source)
        => source.Definition?.StandardId switch
        {
            MprStandardMacroId.DrillingVertical => new MprVerticalDrillingOperation(document, source),
            MprStandardMacroId.DrillingHorizontal => new MprHorizontalDrillingOperation(document, source),
            MprStandardMacroId.DrillingWithAAngle => new MprAngledDrillingOperation(document, source),
            MprStandardMacroId.TrimmingVertical => new MprContourMillingOperation(document, source),
            MprStandardMacroId.SawingVertical => new MprVerticalSawingOperation(document, source),
            MprStandardMacroId.PocketTrimmingVertical => new MprPocketOperation(document, source),
            MprStandardMacroId.ClampingConsole => new MprClampingConsole(document, source),
            MprStandardMacroId.SawingWithAAngle => new MprAngledSawingOperation(document, source),
            MprStandardMacroId.PocketTrimmingWithAAngle => new MprAngledPocketOperation(document, source),
            MprStandardMacroId.GluingEdges or MprStandardMacroId.FlushTrimmingEdges or MprStandardMacroId.SnippingEdges or MprStandardMacroId.TrimmingFromBelow or MprStandardMacroId.ClampingSingle => null,
            _ => null
        };
}
