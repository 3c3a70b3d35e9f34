/*
 * Bundles a parsed document's source text, top-level section trees, diagnostics, optional
 * end-marker span and trailing line indexes. The constructor walks every tree once and keeps a
 * flat array of all sections sorted by ordinal.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvdeRa.Syntax;

sealed class MprLosslessSyntax
{
    private readonly IReadOnlyList<MprSyntaxSection> _allSections;

    public MprLosslessSyntax(
        MprSourceText source,
        IReadOnlyList<MprSyntaxSection> topLevelSections,
        IReadOnlyList<MprDiagnostic> diagnostics,
        MprSourceSpan? endMarker,
        IReadOnlyList<int> trailingLineIndexes)
    {
        Source = source;
        TopLevelSections = topLevelSections;
        Diagnostics = diagnostics;
        EndMarker = endMarker;
        TrailingLineIndexes = trailingLineIndexes;
        // The array is a snapshot, so sections added to a tree after construction do not appear in
        // AllSections. OrderBy is stable, so equal ordinals keep pre-order.
        _allSections = topLevelSections
            .SelectMany(Flatten)
            .OrderBy(static section => section.Ordinal)
            .ToArray();
    }

    public MprSourceText Source { get; }

    public IReadOnlyList<MprSyntaxSection> TopLevelSections { get; }

    public IReadOnlyList<MprSyntaxSection> AllSections => _allSections;

    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }

    public MprSourceSpan? EndMarker { get; }

    public IReadOnlyList<int> TrailingLineIndexes { get; }

    /// <summary>
    /// Pre-order recursion puts each parent ahead of its descendants.
    /// </summary>
    private static IEnumerable<MprSyntaxSection> Flatten(MprSyntaxSection section)
    {
        yield return section;

        foreach (MprSyntaxSection child in section.Children)
        {
            foreach (MprSyntaxSection descendant in Flatten(child))
            {
                yield return descendant;
            }
        }
    }
}
