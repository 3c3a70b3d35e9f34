/*
 * Mutable node of the section tree. Header data is fixed at construction, while entries and child
 * sections are appended through Add. Span is computed on each read. It runs from the header start
 * to the furthest end among the header, the entries and the children, and it recurses into nested
 * sections.
 */
using System;
using System.Collections.Generic;

namespace EvdeRa.Syntax;

sealed class MprSyntaxSection
{
    private readonly List<MprSyntaxEntry> _entries = [];
    private readonly List<MprSyntaxSection> _children = [];

    public MprSyntaxSection(
        int ordinal,
        MprSyntaxSectionKind kind,
        string rawMarker,
        string headerText,
        int headerLineIndex,
        MprSourceSpan headerSpan,
        int? parentOrdinal)
    {
        Ordinal = ordinal;
        Kind = kind;
        RawMarker = rawMarker;
        HeaderText = headerText;
        HeaderLineIndex = headerLineIndex;
        HeaderSpan = headerSpan;
        ParentOrdinal = parentOrdinal;
    }

    public int Ordinal { get; }

    public MprSyntaxSectionKind Kind { get; }

    public string RawMarker { get; }

    public string HeaderText { get; }

    public int HeaderLineIndex { get; }

    public MprSourceSpan HeaderSpan { get; }

    public int? ParentOrdinal { get; }

    public IReadOnlyList<MprSyntaxEntry> Entries => _entries;

    public IReadOnlyList<MprSyntaxSection> Children => _children;

    /// <summary>
    /// This is recomputed on every call, and the cost grows with subtree size because child spans
    /// recurse. Example: a header at byte 10 ending at 20, an entry ending at 50 and a child ending
    /// at 80 give offset 10 and length 70.
    /// </summary>
    public MprSourceSpan Span
    {
        get
        {
            int endByteOffset = HeaderSpan.EndByteOffset;
            int endLine = HeaderSpan.EndLine;

            foreach (MprSyntaxEntry entry in _entries)
            {
                endByteOffset = Math.Max(endByteOffset, entry.FullSpan.EndByteOffset);
                endLine = Math.Max(endLine, entry.FullSpan.EndLine);
            }

            foreach (MprSyntaxSection child in _children)
            {
                endByteOffset = Math.Max(endByteOffset, child.Span.EndByteOffset);
                endLine = Math.Max(endLine, child.Span.EndLine);
            }

            // The start comes only from the header, while the line range ends at the latest line
            // seen.
            return new MprSourceSpan(
                HeaderSpan.ByteOffset,
                endByteOffset - HeaderSpan.ByteOffset,
                HeaderSpan.StartLine,
                endLine);
        }
    }

    public void Add(MprSyntaxEntry entry) => _entries.Add(entry);

    public void Add(MprSyntaxSection child) => _children.Add(child);
}
