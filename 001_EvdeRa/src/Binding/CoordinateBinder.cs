/*
 * Turns coordinate sub-systems and their containers into bound sections keyed by ordinal, in two
 * passes over the same input. Sub-systems are bound first, so each container can take its already
 * built children from the shared dictionary. Cancellation is checked before every section.
 */
namespace EvdeRa.Binding;

internal sealed class CoordinateBinder
{
    public IReadOnlyDictionary<int, MprSection> Bind(
        MprDocumentId documentId,
        IEnumerable<EvdeRa.Syntax.MprSyntaxSection> sections,
        MprExpressionEngine expressionEngine)
    {
        Dictionary<int, MprSection> result = [];
        foreach (EvdeRa.Syntax.MprSyntaxSection section in sections
            .Where(section => section.Kind == EvdeRa.Syntax.MprSyntaxSectionKind.CoordinateSubSystem)
            .OrderBy(section => section.Ordinal))
        {
            expressionEngine.CheckCancellation();
            MprBoundSectionContent content = MprEntryBinder.Bind(
                documentId,
                section,
                MprSpecialDefinitions.CoordinateSubSystem,
                expressionEngine,
                true);
            // A sub-system that the parser kept as a top-level orphan has no ParentOrdinal, so it
            // gets a null parent id.
            result.Add(section.Ordinal, new MprCoordinateSubSystemSection(
                new MprSectionId(documentId, section.Ordinal),
                section.RawMarker,
                section.HeaderText,
                section.Span,
                section.ParentOrdinal is { } ordinal ? new MprSectionId(documentId, ordinal) : null,
                content.Entries,
                content.Fields,
                content.Diagnostics));
        }

        foreach (EvdeRa.Syntax.MprSyntaxSection section in sections
            .Where(section => section.Kind == EvdeRa.Syntax.MprSyntaxSectionKind.CoordinateContainer)
            .OrderBy(section => section.Ordinal))
        {
            expressionEngine.CheckCancellation();
            MprBoundSectionContent content = MprEntryBinder.Bind(
                documentId,
                section,
                MprSpecialDefinitions.CoordinateContainer,
                expressionEngine,
                true);
            // Each child must be a sub-system present in the input; otherwise the lookup throws
            // KeyNotFoundException.
            MprSection[] children = section.Children.Select(child => result[child.Ordinal]).ToArray();
            MprCoordinateContainerSection container = new(
                new MprSectionId(documentId, section.Ordinal),
                section.RawMarker,
                section.HeaderText,
                section.Span,
                content.Entries,
                content.Fields,
                children,
                content.Diagnostics);
            result.Add(section.Ordinal, container);
        }

        // Both passes share keys drawn from syntax ordinals, so a container and a sub-system
        // collide only if the input repeats an ordinal, which makes Add throw.
        return result;
    }
}
