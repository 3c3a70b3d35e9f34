/*
 * Binds header sections, in ordinal order, into entries and header values, and returns them with a
 * symbol table. Keys starting with _ are bound as dynamic values through the expression engine,
 * and other keys are read as plain numbers. The dictionary given to the engine is also the
 * returned table, filled entry by entry, so it already holds earlier _ symbols when later entries
 * are bound.
 */
using System.Globalization;

namespace EvdeRa.Binding;

internal sealed record HeaderBindingResult(
    IReadOnlyDictionary<int, MprHeaderSection> Sections,
    IReadOnlyDictionary<string, MprExpressionSymbol> Symbols);

internal sealed class HeaderBinder
{
    public HeaderBindingResult Bind(
        MprDocumentId documentId,
        IEnumerable<EvdeRa.Syntax.MprSyntaxSection> sections,
        MprRuntimeContext runtimeContext,
        CancellationToken token = default)
    {
        Dictionary<string, MprExpressionSymbol> knownSymbols = new(StringComparer.Ordinal);
        MprExpressionEngine expressionEngine = new(knownSymbols, runtimeContext, token);
        Dictionary<int, MprHeaderSection> headers = [];

        // Every section passed in is treated as a header, whatever its kind.
        foreach (EvdeRa.Syntax.MprSyntaxSection syntaxSection in sections.OrderBy(section => section.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            MprSectionId sectionId = new(documentId, syntaxSection.Ordinal);
            List<MprEntry> entries = [];
            List<MprHeaderValue> values = [];
            List<MprDiagnostic> diagnostics = [];

            foreach (EvdeRa.Syntax.MprSyntaxEntry syntaxEntry in syntaxSection.Entries)
            {
                token.ThrowIfCancellationRequested();
                if (syntaxEntry is EvdeRa.Syntax.MprSyntaxCommandEntry command)
                {
                    // Commands are kept as entries but produce no header value.
                    entries.Add(MprEntryBinder.CreateUnknownCommand(command));
                    continue;
                }

                MprValueEntry entry = MprEntryBinder.CreateValueEntry((EvdeRa.Syntax.MprSyntaxValueEntry)syntaxEntry);
                entries.Add(entry);
                DynamicValueResult value = entry.Key.StartsWith('_')
                    ? MprDynamicValueBinder.Bind(sectionId, entry, expressionEngine, "MPR_HEADER")
                    : BindLiteral(entry);
                MprHeaderValue headerValue = new(
                    sectionId,
                    entry,
                    value.State,
                    value.NumericValue,
                    value.Expression,
                    value.Diagnostics);
                values.Add(headerValue);
                diagnostics.AddRange(headerValue.Diagnostics);
                // TryAdd keeps the first binding of a key, so a repeated _ key is still bound and
                // listed but does not replace the symbol.
                if (entry.Key.StartsWith('_'))
                {
                    knownSymbols.TryAdd(entry.Key, MprDynamicValueBinder.ToSymbol(value));
                }
            }

            headers.Add(syntaxSection.Ordinal, new MprHeaderSection(
                sectionId,
                syntaxSection.RawMarker,
                syntaxSection.HeaderText,
                syntaxSection.Span,
                entries,
                values,
                diagnostics));
        }

        return new HeaderBindingResult(headers, knownSymbols);
    }

    /// <summary>
    /// Text that is not a number is still a literal, just without a numeric value. The same holds
    /// for text that parses to infinity, e.g. 1e999, which IsFinite rejects. Literal binding never
    /// adds diagnostics.
    /// </summary>
    private static DynamicValueResult BindLiteral(MprValueEntry entry) =>
        double.TryParse(entry.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
        double.IsFinite(value)
            ? new DynamicValueResult(MprFieldState.Literal, value, null, Array.Empty<MprDiagnostic>())
            : new DynamicValueResult(MprFieldState.Literal, null, null, Array.Empty<MprDiagnostic>());
}
