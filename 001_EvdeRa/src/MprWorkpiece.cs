/*
 * Holds the length, width and thickness fields of a document's first workpiece macro; it is not an
 * MprOperation, so it has no id or activation state.
 */
namespace EvdeRa;

public sealed class MprWorkpiece
{
    internal MprWorkpiece(MprDocument document, MprMacroSection source)
    {
        Document = document;
        Source = source;
        Length = source.Get(MprWorkpieceDefinitions.Length);
        Width = source.Get(MprWorkpieceDefinitions.Width);
        Thickness = source.Get(MprWorkpieceDefinitions.Thickness);
    }

    public MprDocument Document { get; }
    public MprMacroSection Source { get; }
    public MprField<double> Length { get; }
    public MprField<double> Width { get; }
    public MprField<double> Thickness { get; }
}
