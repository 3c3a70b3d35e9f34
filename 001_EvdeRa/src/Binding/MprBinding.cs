/*
 * Binds parsed syntax sections into typed sections keyed by their ordinal. The macro binder takes
 * only macro sections, in ordinal order, turns each marker into a code and looks that code up in
 * the definition catalog. It binds the section's entries and produces a standard macro section, or
 * an extension section with an added warning when no definition exists. The variable binder walks
 * the sections in ordinal order with one expression engine. It adds each evaluated variable to a
 * symbol dictionary that starts as a copy of the header symbols and is the same instance the
 * engine was built with.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using EvdeRa.Syntax;

namespace EvdeRa.Binding;
internal sealed record MprBoundSectionContent(IReadOnlyList<MprEntry> Entries, IReadOnlyList<MprField> Fields, IReadOnlyList<MprDiagnostic> Diagnostics);
internal sealed class MprMacroBinder
{
    /// <summary>
    /// Lookup source for macro codes; a null result marks the macro as an extension rather than an
    /// error.
    /// </summary>
    private readonly MprDefinitionCatalog _definitions;
    public MprMacroBinder(MprDefinitionCatalog definitions) => _definitions = definitions;
    /// <summary>
    /// Sections of any other kind are ignored. The returned dictionary is keyed by ordinal, so two
    /// macro sections with the same ordinal make Dictionary.Add throw. Cancellation is checked once
    /// per section through the engine.
    /// </summary>
    public IReadOnlyDictionary<int, MprSection> Bind(MprDocumentId documentId, IEnumerable<MprSyntaxSection> sections, MprExpressionEngine expressionEngine)
    {
        var result = new Dictionary<int, MprSection>();
        foreach (var section in sections.Where(section => section.Kind == MprSyntaxSectionKind.Macro).OrderBy(section => section.Ordinal))
        {
            // An unparseable marker throws and aborts the whole bind instead of becoming a
            // diagnostic.
            expressionEngine.CheckCancellation(); if (!MprMacroCode.TryParseMarker(section.RawMarker, out var code)) throw new InvalidOperationException($"Macro Syntax marker '{section.RawMarker}' 无法转换为 code。");
            // The definition may be null here; the final flag tells the entry binder whether a
            // definition was found.
            var definition = _definitions.FindMacro(code); var content = MprEntryBinder.Bind(documentId, section, definition, expressionEngine, definition is not null); var sectionId = new MprSectionId(documentId, section.Ordinal);
            // The unknown-code branch keeps all entries and fields and adds one
            // MPR_MACRO_EXTENSION warning placed on the header span.
            if (definition is not null) result.Add(section.Ordinal, new MprMacroSection(sectionId, MprSectionKind.Macro, section.RawMarker, section.HeaderText, section.Span, code, definition, content.Entries, content.Fields, content.Diagnostics));
            else { var diagnostics = content.Diagnostics.Append(new MprDiagnostic("MPR_MACRO_EXTENSION", MprDiagnosticSeverity.Warning, MprDiagnosticStage.Binding, $"宏 <{code}> 不在 MPR 4.x 官方目录中，已作为 extension 保真保留。", section.HeaderSpan, sectionId)).ToArray(); result.Add(section.Ordinal, new MprExtensionMacroSection(sectionId, section.RawMarker, section.HeaderText, section.Span, code, content.Entries, content.Fields, diagnostics)); }
        }
        return result;
    }
}
internal sealed class VariableBinder
{
    /// <summary>
    /// Every section passed in is bound as a variable table, because no kind filter is applied.
    /// </summary>
    public VariableBindingResult Bind(MprDocumentId documentId, IEnumerable<MprSyntaxSection> sections, IReadOnlyDictionary<string, MprExpressionSymbol> headerSymbols, MprRuntimeContext runtimeContext, CancellationToken token = default)
    {
        // The symbol map copies the header symbols and uses ordinal, case-sensitive name
        // comparison, so the caller's dictionary is left unchanged.
        var symbols = new Dictionary<string, MprExpressionSymbol>(headerSymbols, StringComparer.Ordinal); var variables = new List<MprVariable>(); var engine = new MprExpressionEngine(symbols, runtimeContext, token); var result = new Dictionary<int, MprVariableSection>();
        foreach (var section in sections.OrderBy(section => section.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            var sectionId = new MprSectionId(documentId, section.Ordinal);
            // Value entries and command entries are converted; any other entry type throws.
            var entries = section.Entries.Select(entry => (MprEntry)(entry switch
            {
                MprSyntaxValueEntry syntaxEntry => MprEntryBinder.CreateValueEntry(syntaxEntry),
                MprSyntaxCommandEntry syntaxEntry => MprEntryBinder.CreateUnknownCommand(syntaxEntry),
                _ => throw new InvalidOperationException("未知 Syntax entry：" + entry.GetType().Name)
            })).ToArray();
            var localVariables = new List<MprVariable>(); var diagnostics = new List<MprDiagnostic>();
            for (var i = 0; i < entries.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                // KM entries are not variables, so they are skipped here; the key match is
                // case-insensitive.
                if (entries[i] is not MprValueEntry declaration) continue; if (declaration.Key.Equals("KM", StringComparison.OrdinalIgnoreCase)) continue;
                // A KM entry directly after a declaration gives it a display name. For entries [L,
                // KM], L takes the KM text and the KM entry is skipped on the next pass. Like the
                // skip, this lookahead matches the key KM case-insensitively.
                var displayName = (i + 1 < entries.Length && entries[i + 1] is MprValueEntry displayEntry && entries[i + 1].Key.Equals("KM", StringComparison.OrdinalIgnoreCase)) ? displayEntry.Text : null;
                var value = MprDynamicValueBinder.Bind(sectionId, declaration, engine, "MPR_VARIABLE");
                var variable = new MprVariable(sectionId, declaration, displayName, value.State, value.NumericValue, value.Expression, value.Diagnostics);
                // TryAdd keeps the first symbol for a name, so a header symbol or an earlier
                // variable with that name is kept. The later variable still appears in the section
                // and table lists.
                localVariables.Add(variable); variables.Add(variable); diagnostics.AddRange(variable.Diagnostics); symbols.TryAdd(variable.Name, MprDynamicValueBinder.ToSymbol(value));
            }
            // Diagnostics are collected per section, so each section carries only its own
            // variables' messages.
            result.Add(section.Ordinal, new MprVariableSection(sectionId, section.RawMarker, section.HeaderText, section.Span, entries, localVariables, diagnostics));
        }
        return new VariableBindingResult(result, new MprVariableTable(variables), symbols);
    }
}
internal sealed record VariableBindingResult(IReadOnlyDictionary<int, MprVariableSection> Sections, MprVariableTable Variables, IReadOnlyDictionary<string, MprExpressionSymbol> Symbols);
