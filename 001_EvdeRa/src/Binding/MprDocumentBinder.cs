/*
 * Binds a lossless syntax tree into an MprDocument by running the header, variable, coordinate,
 * contour and macro binders in turn. Each binder adds its sections to one dictionary keyed by
 * section ordinal, and every section that no binder claims is then wrapped as an unknown section.
 * The header binder's symbols feed the variable binder, and the variable symbols plus the runtime
 * context build the one expression engine that the later binders share, so this order must hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EvdeRa.Syntax;

namespace EvdeRa.Binding;

internal sealed class MprDocumentBinder
{
    private readonly MprDefinitionCatalog _definitions;

    public MprDocumentBinder(MprDefinitionCatalog? definitions = null) => _definitions = definitions ?? MprDefinitionCatalog.Default;

    public MprDocument Bind(MprLosslessSyntax syntax, MprRuntimeContext runtimeContext, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var runtime = runtimeContext ?? MprRuntimeContext.Empty;
        var documentId = MprDocumentId.FromSourceIdentity(syntax.Source.SourceIdentity);
        var snapshotId = new MprSnapshotId(documentId, syntax.Source.ContentFingerprint, ComputeSemanticFingerprint(syntax.Source, runtime));
        // Keyed by section ordinal. AddRange uses Dictionary.Add, so two binders claiming the same
        // ordinal throw ArgumentException; each section must be claimed by at most one binder.
        var bound = new Dictionary<int, MprSection>();
        var headerResult = new HeaderBinder().Bind(documentId, syntax.AllSections.Where(section => section.Kind == MprSyntaxSectionKind.Header), runtime, token);
        AddRange(bound, headerResult.Sections);
        var variableResult = new VariableBinder().Bind(documentId, syntax.AllSections.Where(section => section.Kind == MprSyntaxSectionKind.VariableTable), headerResult.Symbols, runtime, token);
        AddRange(bound, variableResult.Sections);
        var expressionEngine = new MprExpressionEngine(variableResult.Symbols, runtime, token);
        AddRange(bound, new CoordinateBinder().Bind(documentId, syntax.AllSections, expressionEngine));
        AddRange(bound, new ContourBinder().Bind(documentId, syntax.AllSections, expressionEngine));
        AddRange(bound, new MprMacroBinder(_definitions).Bind(documentId, syntax.AllSections, expressionEngine));
        // Remaining structural nodes are preserved verbatim and recursively.
        foreach (var root in syntax.AllSections.Where(section => !bound.ContainsKey(section.Ordinal)))
            BindUnknownTree(documentId, root, expressionEngine, bound);
        // Every ordinal is present by this point, because the unknown-tree pass bound each section
        // that the typed binders skipped.
        var sections = syntax.AllSections.Select(section => bound[section.Ordinal]).ToArray();
        var diagnostics = syntax.Source.Diagnostics.Concat(syntax.Diagnostics).Concat(sections.SelectMany(section => section.Diagnostics)).ToList();
        if (!sections.OfType<MprHeaderSection>().Any()) diagnostics.Add(new MprDiagnostic("MPR_BINDING_HEADER_MISSING", MprDiagnosticSeverity.Warning, MprDiagnosticStage.Binding, "文件没有 [H] Header section。", null, null, null, null, null));
        token.ThrowIfCancellationRequested();
        return new MprDocument(documentId, snapshotId, syntax.Source, syntax, sections, variableResult.Variables, variableResult.Symbols, diagnostics, runtime);
    }

    /// <summary>
    /// Writes the content fingerprint, encoding details, per-run code pages and byte lengths, and
    /// the runtime values to a binary stream, then hashes it with SHA-256. The hash changes when
    /// the decoding or the runtime input changes, even if the content does not.
    /// </summary>
    private static string ComputeSemanticFingerprint(MprSourceText source, MprRuntimeContext runtime)
    {
        using var ms = new MemoryStream();
        // With leaveOpen the stream outlives this block, and disposing the writer flushes its
        // buffered bytes before they are hashed.
        using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write("EvdeRa.binding.v7");
            writer.Write(source.ContentFingerprint);
            writer.Write(source.PrimaryEncodingName);
            writer.Write(source.HasBom);
            var decoding = source.Decoding;
            writer.Write(decoding.PrimaryCodePage);
            writer.Write(decoding.EncodingInferred);
            // Each count is written before its items, so the boundaries between sequences are
            // unambiguous in the hashed bytes.
            writer.Write(decoding.Runs.Count);
            foreach (var run in decoding.Runs) { writer.Write(run.CodePage); writer.Write(run.ByteLength); }
            writer.Write(runtime.Values.Count);
            // Sorting the keys ordinally makes the hash independent of the dictionary's
            // enumeration order.
            foreach (var pair in runtime.Values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
        }
        // GetBuffer can be longer than the written data, so only the first Length bytes are
        // hashed; the checked cast throws OverflowException past int.MaxValue.
        return Convert.ToHexString(SHA256.HashData(ms.GetBuffer().AsSpan(0, checked((int)ms.Length))));
    }

    /// <summary>
    /// Binds children before parents, so each child is in bound before the parent reads it. A child
    /// already bound by a typed binder is reused. A section reached both as a root and as a child
    /// is bound only once, because of the ContainsKey check.
    /// </summary>
    private static void BindUnknownTree(MprDocumentId documentId, MprSyntaxSection syntax, MprExpressionEngine expressionEngine, Dictionary<int, MprSection> bound)
    {
        expressionEngine.CheckCancellation();
        if (bound.ContainsKey(syntax.Ordinal)) return;
        foreach (var child in syntax.Children) BindUnknownTree(documentId, child, expressionEngine, bound);
        // With reportUnknown false, no per-field or per-command warnings are raised here; the
        // single section-level warning below is used instead.
        var content = MprEntryBinder.Bind(documentId, syntax, null, expressionEngine, reportUnknown: false);
        var sectionId = new MprSectionId(documentId, syntax.Ordinal);
        var diagnostics = content.Diagnostics.Append(new MprDiagnostic(
            "MPR_SECTION_UNKNOWN",
            MprDiagnosticSeverity.Warning,
            MprDiagnosticStage.Binding,
            $"结构 '{syntax.RawMarker}' 无法分类，已作为 unknown section 保真保留。",
            syntax.HeaderSpan,
            sectionId,
            null,
            null,
            null)).ToArray();
        bound.Add(syntax.Ordinal, new MprUnknownSection(sectionId, syntax.RawMarker, syntax.HeaderText, syntax.Span,
            syntax.ParentOrdinal is { } parent ? new MprSectionId(documentId, parent) : null, content.Entries, content.Fields,
            syntax.Children.Select(child => bound[child.Ordinal]).ToArray(), diagnostics));
    }

    private static void AddRange<TSection>(Dictionary<int, MprSection> destination, IReadOnlyDictionary<int, TSection> source) where TSection : MprSection
    {
        foreach (var pair in source) destination.Add(pair.Key, pair.Value);
    }
}
