/*
 * Turns edit requests into new source text: it maps sections and entries to byte spans, builds
 * zero-length insertion patches with the text to place there, and applies byte-range patches
 * followed by sequential replacements. Line numbers on sections and entries are 1-based, so one is
 * subtracted before indexing the source's line list.
 */
using System.Buffers;
using EvdeRa.Binding;

namespace EvdeRa;

internal static class MprEditingBridge
{
    /// <summary>
    /// The cast recovers the typed definition; a definition of another type throws
    /// InvalidCastException.
    /// </summary>
    public static string Format<T>(MprField<T> field, T value) =>
        ((MprFieldDefinition<T>)field.Definition!).Format(value);

    public static MprSourceText Edit(MprSourceText source,
        IEnumerable<(MprSourceSpan Span, string Bytes)> patches,
        IEnumerable<(int Start, int OldCode, int OldLength, int Code, string Text)> sequential,
        CancellationToken token)
    {
        // Sorting by offset, then length, lets each patch be checked only against the previous
        // patch's end: [0,4) then [4,6) passes, while [0,4) then [3,5) throws.
        var ordered = patches.OrderBy(item => item.Span.ByteOffset)
            .ThenBy(item => item.Span.ByteLength).ToArray();
        var covered = 0;
        foreach (var patch in ordered)
        {
            if (patch.Span.ByteOffset < covered)
                throw new InvalidOperationException("补丁范围重叠；请采用当前输出后再按新位置编辑。");
            covered = patch.Span.EndByteOffset;
        }

        if (MprSourceBuffer.CanMerge(source))
            return MprSourceBuffer.EditStateless(source, ordered, sequential, token);
        var edited = new MprSourceBuffer(source);
        // Working from the highest offset down stops the length changes of applied patches from
        // shifting the offsets of patches not yet applied.
        for (var i = ordered.Length - 1; i >= 0; i--)
        {
            token.ThrowIfCancellationRequested();
            edited.ReplaceBytes(ordered[i].Span, ordered[i].Bytes);
        }
        foreach (var change in sequential)
        {
            token.ThrowIfCancellationRequested();
            edited.Replace(change.Start, change.OldCode, change.OldLength, change.Code, change.Text);
        }
        return edited.Build(token);
    }

    public static MprSourceSpan EntireSection(MprSourceText source, MprSection section)
    {
        var start = source.Lines[section.Source.StartLine - 1];
        var end = source.Lines[section.Source.EndLine - 1];
        return new MprSourceSpan(start.ByteOffset, end.EndByteOffset - start.ByteOffset,
            start.Number, end.Number);
    }

    internal static string GetStructureText(MprSourceText source, MprSourceSpan span)
    {
        var lines = source.Lines;
        var first = span.StartLine - 1;
        var last = lines[span.EndLine - 1];
        // The last line's ending is kept only when the span reaches that line's end offset: for
        // lines "a\r\n" and "b\n" this gives "a\r\nb\n", and otherwise "a\r\nb".
        var finalEnding = span.EndByteOffset == last.EndByteOffset ? last.LineEnding : string.Empty;
        if (first == last.Index) return last.Text + finalEnding;

        // Every line is copied whole into one buffer; only the last line's
        // ending depends on where the span ends.
        var length = last.Text.Length + finalEnding.Length;
        for (var i = first; i < last.Index; i++) length += lines[i].Text.Length + lines[i].LineEnding.Length;
        // Summing the length first lets string.Create fill a buffer of exactly that size in one
        // pass.
        return string.Create(length, (lines, first, last, finalEnding), static (remaining, state) =>
        {
            for (var i = state.first; i <= state.last.Index; i++)
            {
                var line = state.lines[i];
                var ending = i == state.last.Index ? state.finalEnding : line.LineEnding;
                line.Text.AsSpan().CopyTo(remaining);
                ending.AsSpan().CopyTo(remaining[line.Text.Length..]);
                remaining = remaining[(line.Text.Length + ending.Length)..];
            }
        });
    }

    public static (MprSourceSpan Span, string Text) InsertStructure(MprDocument document,
        MprSection? section, bool after, string text)
    {
        var source = document.Source;
        // Without a section, the text goes before the end marker, or at the source's end if there
        // is no marker, and the after flag is ignored.
        var target = section is null ? document.Syntax.EndMarker : EntireSection(source, section);
        var offset = target is null ? source.ByteLength :
            (after && section is not null ? target.Value.EndByteOffset : target.Value.ByteOffset);
        var previous = source.Lines.LastOrDefault(line => line.EndByteOffset <= offset);
        // A line ending is prepended when the line ending at or before the offset has none, or
        // when no line does, unless the offset is at or before the end of the preamble.
        var missingPreviousEnding = offset > source.PreambleLength && previous?.LineEnding.Length is null or 0 ?
            source.DominantLineEnding : "";
        // A trailing ending is added unless the text already ends with one, so the inserted block
        // does not run into the next line.
        var trailingEnding = text.EndsWith('\n') || text.EndsWith('\r') ? "" : source.DominantLineEnding;
        var line = section?.Source.StartLine ?? source.LineCount;
        return (new MprSourceSpan(offset, 0, Math.Max(1, line), Math.Max(1, line)),
            missingPreviousEnding + text + trailingEnding);
    }

    public static MprSourceSpan EntireEntry(MprSourceText source, MprEntry entry)
    {
        var start = source.Lines[entry.Source.StartLine - 1];
        var end = source.Lines[entry.Source.EndLine - 1];
        return new MprSourceSpan(start.ByteOffset, end.EndByteOffset - start.ByteOffset, start.Number, end.Number);
    }

    public static (MprSourceSpan Span, string Text) Insert(MprSourceText source, MprSection section, string key, string value)
    {
        var start = source.Lines[section.Source.StartLine - 1];
        // The entry goes right after the section's first line; if that line has no ending, the
        // dominant ending is prepended to close it and is also used after the entry.
        var ending = start.LineEnding.Length > 0 ? start.LineEnding : source.DominantLineEnding;
        var missingPreviousEnding = start.LineEnding.Length == 0 ? ending : string.Empty;
        return (new MprSourceSpan(start.EndByteOffset, 0, start.Number, start.Number),
            $"{missingPreviousEnding}{key}=\"{value}\"{ending}");
    }
}
