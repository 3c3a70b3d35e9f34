/*
 * Builds a tree of sections and entries from the source lines in one forward pass, keeping each
 * line's text and span. Each non-blank line is classified by its first token. A section marker
 * opens a top-level section, or a child of the latest compatible parent for coordinate sub-systems
 * and contour elements. Any other line becomes an entry of the innermost open section. A quoted
 * value left open hands the following lines to PendingMultilineValue until one ends with a quote.
 * A lone ! stops parsing, and malformed input yields warnings rather than exceptions.
 */
using System.Buffers;
using System.Globalization;

namespace EvdeRa.Syntax;

internal sealed class MprLosslessSyntaxParser
{
    /// <summary>
    /// Limit on distinct keys in the occurrence dictionary. A section that grew it past this gets a
    /// new dictionary, because Clear keeps the grown capacity.
    /// </summary>
    private const int MaxReusableKeyCount = 64;

    public MprLosslessSyntax Parse(MprSourceText source, CancellationToken cancellationToken = default)
    {
        List<MprDiagnostic> diagnostics = [];
        List<MprSyntaxSection> sections = [];
        // Counts appearances of each key or command name within the current section, so occurrence
        // indices restart at 0 for every section, child sections included.
        Dictionary<string, int> occurrences = new(StringComparer.Ordinal);
        List<int> duplicateLineNumbers = [];
        MprSyntaxSection? lastTopLevel = null;
        MprSyntaxSection? lastChild = null;
        // While this is set, lines are not checked for markers or for the end marker.
        PendingMultilineValue? pending = null;
        MprSourceSpan? endSpan = null;
        int sectionOrdinal = 0;
        bool afterEnd = false;
        bool warnedAfterEnd = false;

        foreach (MprSourceLine line in source.Lines)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An open multiline value takes precedence, so a marker or a lone ! inside the quotes
            // becomes part of the value. The value closes on the first line that ends with a quote
            // once trailing whitespace is removed.
            if (pending is not null)
            {
                pending.Add(line);
                if (line.Text.TrimEnd().EndsWith('"'))
                {
                    pending.Section.Add(pending.Complete(source));
                    pending = null;
                }

                continue;
            }

            if (afterEnd)
            {
                duplicateLineNumbers.Add(line.Index);
                // Every later line is recorded, blank ones included, but only the first non-blank
                // one warns, so a long tail yields a single diagnostic.
                if (!warnedAfterEnd && !line.Text.AsSpan().Trim().IsEmpty)
                {
                    diagnostics.Add(new MprDiagnostic(
                        "MPR_SYNTAX_CONTENT_AFTER_END",
                        MprDiagnosticSeverity.Warning,
                        MprDiagnosticStage.Syntax,
                        "结束标记 ! 后仍有内容；内容仅在 Source 中保留。",
                        line.ContentSpan));
                    warnedAfterEnd = true;
                }

                continue;
            }

            ReadOnlySpan<char> trimmed = line.Text.AsSpan().Trim();
            // Only a line that is exactly ! after trimming ends the file; a line such as "! x" is
            // an ordinary line.
            if (trimmed.SequenceEqual("!".AsSpan()))
            {
                endSpan = line.ContentSpan;
                afterEnd = true;
                lastTopLevel = null;
                lastChild = null;
                continue;
            }

            if (trimmed.Length == 0)
            {
                continue;
            }

            ReadOnlySpan<char> marker = GetMarker(trimmed);
            MprSyntaxSectionKind? kind = ClassifySection(marker);
            if (kind is not null)
            {
                string markerText = marker.ToString();
                // Example: two lines X=1 in one section get occurrences 0 and 1, and an X=2 after
                // the next marker gets 0 again.
                if (occurrences.Count > MaxReusableKeyCount)
                {
                    occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
                }
                else
                {
                    occurrences.Clear();
                }

                // A child attaches to the latest top-level section, not to the previous child, so
                // $E0 and $E1 after ]1 are siblings. IsCompatibleParent returning true implies
                // lastTopLevel is non-null.
                if (kind is MprSyntaxSectionKind.CoordinateSubSystem or MprSyntaxSectionKind.ContourElement &&
                    IsCompatibleParent(lastTopLevel, kind.Value))
                {
                    lastChild = CreateSection(
                        sectionOrdinal++,
                        kind.Value,
                        markerText,
                        line,
                        lastTopLevel!.Ordinal);
                    lastTopLevel.Add(lastChild);
                }
                else
                {
                    // A child marker with no compatible parent, e.g. <00 right after [H, is kept
                    // as a top-level section with a warning.
                    if (kind is MprSyntaxSectionKind.CoordinateSubSystem or MprSyntaxSectionKind.ContourElement)
                    {
                        diagnostics.Add(new MprDiagnostic(
                            "MPR_SYNTAX_ORPHAN_CHILD",
                            MprDiagnosticSeverity.Warning,
                            MprDiagnosticStage.Syntax,
                            $"子 section '{markerText}' 没有兼容父级，已作为顶级 section 保留。",
                            line.ContentSpan));
                    }

                    lastChild = null;
                    lastTopLevel = CreateSection(sectionOrdinal++, kind.Value, markerText, line, null);
                    sections.Add(lastTopLevel);
                }

                continue;
            }

            MprSyntaxSection? current = lastChild ?? lastTopLevel;
            if (current is null)
            {
                diagnostics.Add(new MprDiagnostic(
                    "MPR_SYNTAX_LINE_OUTSIDE_SECTION",
                    MprDiagnosticSeverity.Warning,
                    MprDiagnosticStage.Syntax,
                    "section 外的内容仅在 Source 中保留。",
                    line.ContentSpan));
                continue;
            }

            (MprSyntaxEntry? entry, PendingMultilineValue? incomplete) =
                ParseEntryStart(source, current, line, trimmed, marker, occurrences);
            if (incomplete is not null)
            {
                pending = incomplete;
            }
            else
            {
                current.Add(entry!);
            }
        }

        // At end of input an unclosed value is still kept, spanning to the last line read.
        if (pending is not null)
        {
            MprSyntaxValueEntry unclosed = pending.Complete(source);
            pending.Section.Add(unclosed);
            diagnostics.Add(new MprDiagnostic(
                "MPR_SYNTAX_MULTILINE_VALUE_UNCLOSED",
                MprDiagnosticSeverity.Warning,
                MprDiagnosticStage.Syntax,
                $"字段 '{unclosed.RawKey}' 的多行引号未闭合。",
                unclosed.FullSpan));
        }

        if (endSpan is null)
        {
            diagnostics.Add(new MprDiagnostic(
                "MPR_SYNTAX_END_MARKER_MISSING",
                MprDiagnosticSeverity.Warning,
                MprDiagnosticStage.Syntax,
                "文件没有结束标记 !。"));
        }

        return new MprLosslessSyntax(
            source,
            sections.AsReadOnly(),
            diagnostics.AsReadOnly(),
            endSpan,
            duplicateLineNumbers.AsReadOnly());
    }

    private static (MprSyntaxEntry? Entry, PendingMultilineValue? Pending) ParseEntryStart(
        MprSourceText source,
        MprSyntaxSection section,
        MprSourceLine line,
        ReadOnlySpan<char> trimmed,
        ReadOnlySpan<char> markerOrCommand,
        Dictionary<string, int> occurrences)
    {
        // The = is searched in the untrimmed text. With no = or with = at column 0, the line is a
        // command, so a bare =5 is a command named =5.
        int separator = line.Text.IndexOf('=');
        if (separator <= 0)
        {
            // When the marker is the whole raw line, that string is reused. Arguments are the
            // trimmed text after the marker and its space or tab: "CALL  a b" gives CALL and "a
            // b". Commands and keys share one counter per name.
            string commandName = markerOrCommand.Length == line.Text.Length
                ? line.Text
                : markerOrCommand.ToString();
            string rawArguments = trimmed.Length == markerOrCommand.Length
                ? string.Empty
                : trimmed[(markerOrCommand.Length + 1)..].Trim().ToString();
            int occurrenceIndex = NextOccurrence(occurrences, commandName);

            return (new MprSyntaxCommandEntry(
                commandName,
                occurrenceIndex,
                rawArguments,
                line.Text,
                line.ContentSpan), null);
        }

        string key = line.Text[..separator].Trim().ToString();
        int occurrence = NextOccurrence(occurrences, key);
        // For KM="a", rawValueStart is 3, and ValueColumns returns columns 4 to 5, quoted, so the
        // value is a.
        int rawValueStart = separator + 1;

        (int valueStart, int valueEndExclusive, bool quoted, bool multiline) =
            ValueColumns(line.Text, rawValueStart);
        // A quote opened but not closed on this line defers the entry, and Parse feeds the
        // following lines to the pending value.
        if (multiline)
        {
            return (null, new PendingMultilineValue(
                section,
                key,
                occurrence,
                rawValueStart,
                valueStart,
                line));
        }

        string rawSuffix = line.Text[rawValueStart..];
        source.ResolveSingleLineValue(
            line,
            separator,
            valueStart,
            valueEndExclusive,
            rawSuffix,
            out MprSourceSpan rawSpan,
            out MprSourceSpan fullSpan,
            out string value);

        return (new MprSyntaxValueEntry(
            key,
            occurrence,
            rawSuffix,
            value,
            quoted ? MprQuoteStyle.Quoted : MprQuoteStyle.Unquoted,
            line.ContentSpan,
            rawSpan,
            fullSpan), null);
    }

    /// <summary>
    /// Returns the value's column range after trimming whitespace and one pair of quotes. For
    /// example, X=  12 with start 2 gives columns 4 to 6.
    /// </summary>
    private static (int Start, int EndExclusive, bool Quoted, bool Multiline) ValueColumns(
        string text,
        int start)
    {
        int end = text.Length;
        while (start < end && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        while (end > start && char.IsWhiteSpace(text[end - 1]))
        {
            end--;
        }

        if (start == end || text[start] is not '"')
        {
            return (start, end, false, false);
        }

        start++;
        // A lone quote counts as an opening quote, so KM=" starts a multiline value rather than an
        // empty one.
        bool multiline = start == end || text[end - 1] is not '"';
        return (start, multiline ? end : end - 1, true, multiline);
    }

    /// <summary>
    /// Returns the column just past the last non-whitespace character, stepping back over one
    /// closing quote: abc" followed by spaces gives 3.
    /// </summary>
    private static int LastValueColumn(string text)
    {
        int end = text.TrimEnd().Length;
        return end > 0 && text[end - 1] is '"' ? end - 1 : end;
    }

    private static MprSyntaxSection CreateSection(
        int ordinal,
        MprSyntaxSectionKind kind,
        string marker,
        MprSourceLine line,
        int? parentOrdinal) => new(
            ordinal,
            kind,
            marker,
            line.Text,
            line.Index,
            line.ContentSpan,
            parentOrdinal);

    /// <summary>
    /// Only [K containers take &lt;00 sub-systems, and only ]n contours take $En elements.
    /// </summary>
    private static bool IsCompatibleParent(MprSyntaxSection? parent, MprSyntaxSectionKind child) =>
        parent is not null &&
        ((parent.Kind == MprSyntaxSectionKind.CoordinateContainer &&
          child == MprSyntaxSectionKind.CoordinateSubSystem) ||
         (parent.Kind == MprSyntaxSectionKind.Contour &&
          child == MprSyntaxSectionKind.ContourElement));

    private static ReadOnlySpan<char> GetMarker(ReadOnlySpan<char> text)
    {
        int separator = text.IndexOfAny(' ', '\t');
        return separator >= 0 ? text[..separator] : text;
    }

    /// <summary>
    /// Any number of trailing ] and &gt; are stripped, and matching ignores case, so [H] and [h are
    /// both headers. A marker made only of those characters trims to empty and is read as an entry
    /// line.
    /// </summary>
    private static MprSyntaxSectionKind? ClassifySection(ReadOnlySpan<char> marker)
    {
        ReadOnlySpan<char> core = marker.TrimEnd("]>".AsSpan());
        if (core.Equals("[H".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return MprSyntaxSectionKind.Header;
        }

        if (core.Equals("[001".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return MprSyntaxSectionKind.VariableTable;
        }

        if (core.Equals("[K".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return MprSyntaxSectionKind.CoordinateContainer;
        }

        if (core.Equals("<00".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return MprSyntaxSectionKind.CoordinateSubSystem;
        }

        // A macro is < followed by exactly three digits, the first not 0, e.g. <105>; <012 falls
        // through to Unknown.
        if (core.Length == 4 &&
            core[0] is '<' &&
            core[1] is not '0' &&
            core[1..].IndexOfAnyExceptInRange('0', '9') < 0)
        {
            return MprSyntaxSectionKind.Macro;
        }

        // A contour is ] followed by digits that fit an int, e.g. ]1. A number too large for int
        // makes the marker Unknown, and $E markers follow the same rule.
        if (core.Length > 1 &&
            core[0] is ']' &&
            int.TryParse(core[1..], NumberStyles.None, CultureInfo.InvariantCulture, out _) &&
            core[1..].IndexOfAnyExceptInRange('0', '9') < 0)
        {
            return MprSyntaxSectionKind.Contour;
        }

        if (core.Length > 2 &&
            core.StartsWith("$E".AsSpan(), StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(core[2..], NumberStyles.None, CultureInfo.InvariantCulture, out _) &&
            core[2..].IndexOfAnyExceptInRange('0', '9') < 0)
        {
            return MprSyntaxSectionKind.ContourElement;
        }

        // Any other marker starting with $, <, [ or ] is an Unknown section. For anything else the
        // method returns null, meaning the line is an entry.
        return core.Length > 0 && core[0] is '$' or '<' or '[' or ']'
            ? MprSyntaxSectionKind.Unknown
            : null;
    }

    /// <summary>
    /// Returns the zero-based index of this appearance and increments the stored count.
    /// </summary>
    private static int NextOccurrence(Dictionary<string, int> occurrences, string key)
    {
        int occurrence = occurrences.GetValueOrDefault(key);
        occurrences[key] = occurrence + 1;
        return occurrence;
    }

    /// <summary>
    /// Keeps the first line and the latest consumed line of a quoted value. Complete turns the
    /// columns recorded on the first line into byte spans across the range.
    /// </summary>
    private sealed class PendingMultilineValue
    {
        private readonly string _key;
        private readonly int _occurrenceIndex;
        private readonly int _rawStartCharacter;
        private readonly int _valueStartCharacter;
        private readonly MprSourceLine _firstLine;
        private MprSourceLine _lastLine;

        public PendingMultilineValue(
            MprSyntaxSection section,
            string key,
            int occurrenceIndex,
            int rawStartCharacter,
            int valueStartCharacter,
            MprSourceLine firstLine)
        {
            Section = section;
            _key = key;
            _occurrenceIndex = occurrenceIndex;
            _rawStartCharacter = rawStartCharacter;
            _valueStartCharacter = valueStartCharacter;
            _firstLine = _lastLine = firstLine;
        }

        public MprSyntaxSection Section { get; }

        public void Add(MprSourceLine line) => _lastLine = line;

        public MprSyntaxValueEntry Complete(MprSourceText source)
        {
            MprSourceLine first = _firstLine;
            MprSourceLine last = _lastLine;

            int rawStart = source.GetByteOffset(first, _rawStartCharacter);
            int valueStart = source.GetByteOffset(first, _valueStartCharacter);
            // The value ends before a closing quote on the last line. For an unclosed KM=" still
            // on its first line, LastValueColumn gives 3 and is clamped to the start, 4, so the
            // value is empty rather than negative in length.
            int rawValueEndCharacter = LastValueColumn(last.Text);
            if (first.Index == last.Index)
            {
                rawValueEndCharacter = Math.Max(_valueStartCharacter, rawValueEndCharacter);
            }

            int valueEnd = source.GetByteOffset(last, rawValueEndCharacter);
            // Raw and full spans run to the end of the last line's content. The full span starts
            // at the first line's start, and the raw span starts just after =.
            int rawEnd = last.ContentEndByteOffset;
            MprSourceSpan rawSpan = new(
                rawStart,
                rawEnd - rawStart,
                first.Number,
                last.Number);
            MprSourceSpan valueSpan = new(
                valueStart,
                valueEnd - valueStart,
                first.Number,
                last.Number);
            MprSourceSpan fullSpan = new(
                first.ByteOffset,
                rawEnd - first.ByteOffset,
                first.Number,
                last.Number);

            return new MprSyntaxValueEntry(
                _key,
                _occurrenceIndex,
                source.GetSelectedText(rawSpan, _rawStartCharacter, last.Text.Length),
                source.GetSelectedText(valueSpan, _valueStartCharacter, rawValueEndCharacter),
                MprQuoteStyle.Quoted,
                fullSpan,
                rawSpan,
                valueSpan);
        }
    }
}
