/*
 * Binds contour elements, then contours, into section objects keyed by syntax ordinal. Both loops
 * fill one dictionary in source order. Elements must come first because each contour fetches its
 * children from that dictionary. Elements without a parent are still bound, with a null parent id.
 */
namespace EvdeRa.Binding;

internal sealed class ContourBinder
{
    public IReadOnlyDictionary<int, MprSection> Bind(
        MprDocumentId documentId,
        IEnumerable<EvdeRa.Syntax.MprSyntaxSection> sections,
        MprExpressionEngine expressionEngine)
    {
        Dictionary<int, MprSection> result = [];
        foreach (EvdeRa.Syntax.MprSyntaxSection section in sections
            .Where(section => section.Kind == EvdeRa.Syntax.MprSyntaxSectionKind.ContourElement)
            .OrderBy(section => section.Ordinal))
        {
            expressionEngine.CheckCancellation();
            MprBoundSectionContent content = MprEntryBinder.Bind(
                documentId,
                section,
                MprSpecialDefinitions.ContourElement,
                expressionEngine,
                true);
            // Add throws on a repeated ordinal, so every input section needs its own ordinal.
            result.Add(section.Ordinal, new MprContourElementSection(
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
            .Where(section => section.Kind == EvdeRa.Syntax.MprSyntaxSectionKind.Contour)
            .OrderBy(section => section.Ordinal))
        {
            expressionEngine.CheckCancellation();
            MprBoundSectionContent content = MprEntryBinder.Bind(
                documentId,
                section,
                MprSpecialDefinitions.Contour,
                expressionEngine,
                true);
            // The indexer throws KeyNotFoundException if a child is not among the supplied element
            // sections. Children keep their order from Children.
            MprSection[] children = section.Children.Select(child => result[child.Ordinal]).ToArray();
            MprContourSection contour = new(
                new MprSectionId(documentId, section.Ordinal),
                section.RawMarker,
                section.HeaderText,
                section.Span,
                content.Entries,
                content.Fields,
                children,
                content.Diagnostics);
            // The result holds contours and all elements, so an element can be reached both
            // directly and through its contour.
            result.Add(section.Ordinal, contour);
        }

        return result;
    }
}
