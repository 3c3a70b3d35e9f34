/*
 * Turns the contour sections of a document into contour objects, each holding its elements in
 * source order. MprContourSemanticMapper selects every contour section. MprContour parses its
 * number from the section marker and wraps each element section. MprContourElement reads its
 * coordinate, centre, radius and coordinate-system fields and maps its command entries to
 * MprContourCommand values.
 */
using System.Globalization;

namespace EvdeRa;

/// <summary>
/// Pairs the mapped command with the raw entry it came from. Arguments is read through Source on
/// each access.
/// </summary>
public sealed class MprContourCommandEntry
{
    internal MprContourCommandEntry(MprContourCommand command, MprCommandEntry source)
    {
        Command = command;
        Source = source;
    }
    public MprContourCommand Command { get; }
    public MprCommandEntry Source { get; }
    public string Arguments { get => Source.Arguments; }
}

public sealed class MprContourElement
{
    internal MprContourElement(MprDocument document, MprContourElementSection source)
    {
        Document = document;
        Source = source;
        Number = ParseNumber(source.RawMarker, 2);
        // Only command entries are kept, in their original order; other entry types in the element
        // section are left out.
        Commands = MprSnapshotList.ToSnapshotList(source.Entries.OfType<MprCommandEntry>().Select(entry => new MprContourCommandEntry(MapCommand(entry.Definition), entry)));
        Length = source.Get(MprContourElementDefinitions.Length);
        X = source.Get(MprContourElementDefinitions.X);
        Y = source.Get(MprContourElementDefinitions.Y);
        Z = source.Get(MprContourElementDefinitions.Z);
        ProjectedX = source.Get(MprContourElementDefinitions.ProjectedX);
        ProjectedY = source.Get(MprContourElementDefinitions.ProjectedY);
        ProjectedZ = source.Get(MprContourElementDefinitions.ProjectedZ);
        CenterI = source.Get(MprContourElementDefinitions.CenterI);
        CenterJ = source.Get(MprContourElementDefinitions.CenterJ);
        ProjectedCenterI = source.Get(MprContourElementDefinitions.ProjectedCenterI);
        ProjectedCenterJ = source.Get(MprContourElementDefinitions.ProjectedCenterJ);
        Radius = source.Get(MprContourElementDefinitions.Radius);
        Direction = source.Get(MprContourElementDefinitions.Direction);
        SplitDistance = source.Get(MprContourElementDefinitions.SplitDistance);
        ConstructionDistance = source.Get(MprContourElementDefinitions.ConstructionDistance);
        CoordinateSystem = source.Get(MprContourElementDefinitions.CoordinateSystem);
        ProjectedCoordinateSystem = source.Get(MprContourElementDefinitions.ProjectedCoordinateSystem);
    }

    public MprDocument Document { get; }
    public MprContourElementSection Source { get; }
    public int Number { get; }
    public IReadOnlyList<MprContourCommandEntry> Commands { get; }
    /// <summary>
    /// Uses the first command, so an element without command entries reports Unknown.
    /// </summary>
    public MprContourCommand PrimaryCommand { get => Commands.FirstOrDefault()?.Command ?? MprContourCommand.Unknown; }
    public MprField<double> Length { get; }
    public MprField<double> X { get; }
    public MprField<double> Y { get; }
    public MprField<double> Z { get; }
    public MprField<double> ProjectedX { get; }
    public MprField<double> ProjectedY { get; }
    public MprField<double> ProjectedZ { get; }
    public MprField<double> CenterI { get; }
    public MprField<double> CenterJ { get; }
    public MprField<double> ProjectedCenterI { get; }
    public MprField<double> ProjectedCenterJ { get; }
    public MprField<double> Radius { get; }
    public MprField<double> Direction { get; }
    public MprField<double> SplitDistance { get; }
    public MprField<double> ConstructionDistance { get; }
    public MprField<MprCoordinateSystemId> CoordinateSystem { get; }
    public MprField<MprCoordinateSystemId> ProjectedCoordinateSystem { get; }

    /// <summary>
    /// Compares the definition id against each known contour command in turn. An id that matches
    /// none yields Unknown instead of throwing, so unrecognised commands still appear in Commands.
    /// </summary>
    private static MprContourCommand MapCommand(MprCommandDefinition definition)
    {
        var id = definition.Id;
        if (id == MprContourElementDefinitions.StartPoint.Id) return MprContourCommand.StartPoint;
        if (id == MprContourElementDefinitions.Line.Id) return MprContourCommand.Line;
        if (id == MprContourElementDefinitions.Arc.Id) return MprContourCommand.Arc;
        if (id == MprContourElementDefinitions.CornerRounding.Id) return MprContourCommand.CornerRounding;
        if (id == MprContourElementDefinitions.CorrectedCornerRounding.Id) return MprContourCommand.CorrectedCornerRounding;
        if (id == MprContourElementDefinitions.Chamfer.Id) return MprContourCommand.Chamfer;
        if (id == MprContourElementDefinitions.SplitLine.Id) return MprContourCommand.SplitLine;
        if (id == MprContourElementDefinitions.SplitArc.Id) return MprContourCommand.SplitArc;
        return MprContourCommand.Unknown;
    }

    /// <summary>
    /// Skips prefixLength characters, removes every trailing '&gt;' and parses the rest with
    /// NumberStyles.None, which accepts digits only. If the text after the two-character prefix is
    /// '15&gt;', the result is 15. A sign, a space or a decimal point throws FormatException, and a
    /// value above int.MaxValue throws OverflowException.
    /// </summary>
    private static int ParseNumber(string marker, int prefixLength)
    {
        return int.Parse(marker.AsSpan(prefixLength).TrimEnd('>'), NumberStyles.None, CultureInfo.InvariantCulture);
    }
}

public sealed class MprContour
{
    internal MprContour(MprDocument document, MprContourSection source)
    {
        Document = document;
        Source = source;
        // Uses the same scheme with a one-character prefix and a trailing ']': a marker '[3]'
        // gives 3, and a malformed marker makes this constructor throw.
        Number = int.Parse(source.RawMarker.AsSpan(1).TrimEnd(']'), NumberStyles.None, CultureInfo.InvariantCulture);
        // Elements are mapped eagerly, so every element's fields are read when the contour is
        // built.
        Elements = MprSnapshotList.ToSnapshotList(source.Elements.Select(element => new MprContourElement(document, element)));
    }
    public MprDocument Document { get; }
    public MprContourSection Source { get; }
    public int Number { get; }
    public IReadOnlyList<MprContourElement> Elements { get; }
}

internal static class MprContourSemanticMapper
{
    /// <summary>
    /// Sections of other types are skipped, and contours keep document order.
    /// </summary>
    public static IReadOnlyList<MprContour> Map(MprDocument document)
        => MprSnapshotList.ToSnapshotList(document.Sections.OfType<MprContourSection>().Select(source => new MprContour(document, source)));
}
