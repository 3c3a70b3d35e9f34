/*
 * Rebuilds a source file's bytes after text edits without re-encoding the parts that were left
 * untouched. A buffer instance cuts the decoded lines into pieces at every line end and every
 * decoding-range end, and each piece remembers its original byte span. Replace and ReplaceBytes
 * turn an edit into a character range, Split cuts pieces at both ends of that range, and the range
 * is swapped for one new piece that carries the text and an encoding. Build then copies original
 * bytes for kept pieces, encodes new text, groups the bytes into per-code-page runs, hashes the
 * result with SHA-256 and hands it to MprSourceReader.Restore. When an encoding that is not
 * stateless ASCII-compatible is involved, Build also checks the decoded lines against the pieces.
 * The static path, EditStateless, validates byte cuts first, applies line-and-column edits through
 * MprPieceTree, and builds through BuildStateless with the same run and hash logic.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text;

namespace EvdeRa;

internal sealed partial class MprSourceBuffer
{
    /// <summary>
    /// Source text the edits apply to; its byte span supplies the bytes of every kept piece, and
    /// its lookups map between bytes and characters.
    /// </summary>
    private readonly MprSourceText _source;
    /// <summary>
    /// Pieces as laid out by the constructor; ReplaceBytes measures byte spans against these rather
    /// than against the edited list, so its character positions are those of the unedited text.
    /// </summary>
    private readonly List<Piece> _originalPieces;
    /// <summary>
    /// Current edited sequence; it starts as a copy of the original pieces, is cut and spliced by
    /// Split and Replace, and is read in order by Build, Position and MatchesEdits.
    /// </summary>
    private readonly List<Piece> _pieces;

    /// <summary>
    /// Returns false at the first encoding, primary or per-range, that fails the stateless
    /// ASCII-compatible test; an empty range list leaves the primary encoding alone to decide.
    /// </summary>
    internal static bool CanMerge(MprSourceText source)
    {
        if (!MprSourceReader.IsSafeStatelessAsciiCompatible(source.PrimaryEncoding))
            return false;
        foreach (var range in source.DecodingRanges)
            if (!MprSourceReader.IsSafeStatelessAsciiCompatible(range.Encoding))
                return false;
        return true;
    }

    internal static MprSourceText EditStateless(MprSourceText source,
        (MprSourceSpan Span, string Text)[] ordered,
        IEnumerable<(int StartLine, int StartColumn, int EndLine, int EndColumn, string Text)> sequential,
        CancellationToken token)
    {
        // Byte cuts are checked against the untouched source before anything is merged, so a bad
        // span fails before any output is built.
        ValidateCuts(source, ordered, token);
        IEnumerable<OutputPiece> baseline = MergeBaseline(source, ordered, token);
        // Sequential edits are applied only when there is at least one; with none, the merged
        // baseline goes straight to BuildStateless and no piece tree is built.
        using var enumerator = sequential.GetEnumerator();
        if (enumerator.MoveNext())
        {
            token.ThrowIfCancellationRequested();
            // The tree starts from the merged baseline, and the sequential edits are applied to it
            // one at a time in enumeration order.
            var tree = new MprPieceTree(source, baseline, token);
            do
            {
                token.ThrowIfCancellationRequested();
                var edit = enumerator.Current;
                tree.Replace(edit.StartLine, edit.StartColumn, edit.EndLine, edit.EndColumn, edit.Text, token);
            }
            while (enumerator.MoveNext());
            baseline = tree.OutputPieces(token);
        }
        return BuildStateless(source, baseline, token);
    }

    private static void ValidateCuts(MprSourceText source,
        (MprSourceSpan Span, string Text)[] ordered, CancellationToken token)
    {
        // fallbackOffset and previousEnd are carried by ref across every ValidateCut call, so the
        // cuts are checked as one forward walk: the start and then the end of each edit, with
        // edits in array order, beginning after the preamble.
        int fallbackOffset = 0, previousEnd = source.PreambleLength;
        var context = source.DecodingRanges;
        Exception? failure = null;
        foreach (var edit in ordered)
        {
            token.ThrowIfCancellationRequested();
            // The three expected failure types are recorded instead of thrown, so every remaining
            // edit is still checked; a later failure replaces an earlier one, so the last one
            // recorded is rethrown. Cancellation and any other exception type escape at once.
            try
            {
                if (edit.Span.ByteOffset < source.PreambleLength || edit.Span.EndByteOffset > source.ByteLength)
                    throw new ArgumentOutOfRangeException("span");
                ValidateCut(source.UnsafeSpan, context, edit.Span.ByteOffset, ref fallbackOffset, ref previousEnd);
                ValidateCut(source.UnsafeSpan, context, edit.Span.EndByteOffset, ref fallbackOffset, ref previousEnd);
                ArgumentNullException.ThrowIfNull(edit.Text, "text");
            }
            catch (Exception exception) when (exception is DecoderFallbackException or ArgumentOutOfRangeException or ArgumentNullException)
            {
                failure = exception;
            }
        }
        // ExceptionDispatchInfo rethrows with the stack trace from the original throw rather than
        // from this point.
        if (failure is not null)
            ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>
    /// Checks one cut of the forward walk: it may not lie before the previous cut, and the bytes
    /// from the previous cut to this one must decode whole in their ranges, so the cut does not
    /// split a character. fallbackOffset is the index of the range that holds the previous cut; it
    /// only moves forward. Range ends are character boundaries, as MprSourceReader checked them.
    /// </summary>
    private static void ValidateCut(ReadOnlySpan<byte> bytes, ReadOnlySpan<MprEncodedRange> context,
        int offset, ref int fallbackOffset, ref int previousEnd)
    {
        if (offset < previousEnd)
            throw new ArgumentOutOfRangeException("span");
        for (var start = previousEnd; start < offset; fallbackOffset++)
        {
            while (fallbackOffset < context.Length && context[fallbackOffset].End <= start) fallbackOffset++;
            if (fallbackOffset == context.Length)
                break;
            var end = Math.Min(offset, context[fallbackOffset].End);
            MprSourceReader.StrictEncoding(context[fallbackOffset].Encoding.CodePage).GetCharCount(bytes[start..end]);
            start = end;
            if (end == offset)
                break;
        }
        previousEnd = offset;
    }

    /// <summary>
    /// The byte-range patches as output pieces in byte order: the kept source bytes between them,
    /// cut at every range end so each piece has one encoding, and each patch's text in the
    /// encoding at its start, as MprPieceTree gives new text.
    /// </summary>
    private static List<OutputPiece> MergeBaseline(MprSourceText source,
        (MprSourceSpan Span, string Text)[] ordered, CancellationToken token)
    {
        var pieces = new List<OutputPiece>(ordered.Length * 2 + 1);
        var cursor = source.PreambleLength;
        foreach (var edit in ordered)
        {
            token.ThrowIfCancellationRequested();
            AddKept(source, pieces, cursor, edit.Span.ByteOffset);
            if (edit.Text.Length > 0)
                pieces.Add(new OutputPiece(source.EncodingAtOffset(edit.Span.ByteOffset), 0, edit.Text.Length, edit.Text));
            cursor = edit.Span.EndByteOffset;
        }
        AddKept(source, pieces, cursor, source.ByteLength);
        return pieces;

        static void AddKept(MprSourceText source, List<OutputPiece> pieces, int start, int end)
        {
            foreach (var range in source.DecodingRanges)
            {
                var from = Math.Max(start, range.ByteOffset);
                var to = Math.Min(end, range.End);
                if (from < to) pieces.Add(new OutputPiece(range.Encoding, from, to - from));
            }
            if (source.DecodingRanges.IsEmpty && start < end)
                pieces.Add(new OutputPiece(source.PrimaryEncoding, start, end - start));
        }
    }

    private static MprSourceText BuildStateless(MprSourceText source, IEnumerable<OutputPiece> pieces, CancellationToken token)
    {
        // The primary code page seeds the run tracker and becomes the fallback code page of the
        // rebuilt decoding.
        int fallbackCodePage = source.PrimaryCodePage;
        using var output = new MemoryStream(source.ByteLength);
        var original = source.UnsafeSpan;
        // The preamble bytes are copied unchanged ahead of all pieces and are not counted in any
        // encoding run.
        output.Write(original[..source.PreambleLength]);
        var runs = new List<MprEncodingRun>();
        int runCodePage = fallbackCodePage, runLength = 0;
        // Encoded text of up to 256 bytes goes through this stack buffer; longer pieces rent a
        // pooled array, which is returned in the finally block even if encoding throws.
        Span<byte> stackBytes = stackalloc byte[256];
        foreach (var piece in pieces)
        {
            token.ThrowIfCancellationRequested();
            int length = piece.Length;
            if (piece.Text is not null)
            {
                // For text pieces, Offset and Length index into Text and the byte length is
                // recomputed from the encoding; for byte pieces, they index the original bytes
                // directly.
                var text = piece.Text.AsSpan(piece.Offset, piece.Length);
                length = piece.Encoding.GetByteCount(text);
                byte[]? rented = length <= stackBytes.Length ? null : ArrayPool<byte>.Shared.Rent(length);
                try
                {
                    var destination = rented is null ? stackBytes : rented;
                    output.Write(destination[..piece.Encoding.GetBytes(text, destination)]);
                }
                finally
                {
                    if (rented is not null)
                        ArrayPool<byte>.Shared.Return(rented);
                }
            }
            else
            {
                output.Write(original.Slice(piece.Offset, length));
            }
            // Consecutive pieces with the same code page extend one run. A change closes the
            // current run only if it holds bytes, so a zero-length piece can switch the tracked
            // code page without emitting an empty run. Example: 10 bytes in page A, then 4 in page
            // B, then 6 in page B give the runs (10, A) and (10, B).
            int codePage = piece.Encoding.CodePage;
            if (codePage != runCodePage)
            {
                if (runLength > 0)
                    runs.Add(new MprEncodingRun(runLength, runCodePage));
                runCodePage = codePage;
                runLength = 0;
            }
            runLength += length;
        }
        // Closes the final run; if the pieces produced no bytes, the list stays empty.
        if (runLength > 0)
            runs.Add(new MprEncodingRun(runLength, runCodePage));
        token.ThrowIfCancellationRequested();
        var bytes = output.ToArray();
        // The hash covers the whole output, preamble included, and is passed both inside the
        // decoding record and to Restore, here with verifyRoundtrip false.
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        var decoding = new MprSourceDecoding(hash, fallbackCodePage, source.HasBom, runs, source.EncodingInferred);
        var edited = MprSourceReader.Restore(source.ActualPath, source.SourceIdentity, bytes, decoding, hash, verifyRoundtrip: false, token);
        token.ThrowIfCancellationRequested();
        return edited;
    }

    /// <summary>
    /// Cuts every line into pieces at the line's end and at each decoding-range end, so each piece
    /// has one encoding and records its original byte offset and length. Example: content at bytes
    /// 0 to 10, "\r\n" at 10 to 12 and a range ending at 11 give a first piece with the line text
    /// and "\r", and a second piece, in the next range, with empty text and "\n".
    /// </summary>
    internal MprSourceBuffer(MprSourceText source)
    {
        _source = source;
        _originalPieces = new List<Piece>(source.LineCount);
        var context = source.DecodingRanges;
        // rangeIndex only moves forward, so this relies on the decoding ranges being in byte order
        // and covering the lines; it advances when a piece ends exactly at the range end.
        int rangeIndex = 0;
        foreach (var line in source.Lines)
        {
            int current = line.ByteOffset;
            while (current < line.EndByteOffset)
            {
                var range = context[rangeIndex];
                int end = Math.Min(line.EndByteOffset, range.End);
                int contentEnd = Math.Min(end, line.ContentEndByteOffset);
                // A piece spanning the whole content reuses line.Text, a piece starting or ending
                // mid-content takes its text from SegmentText, and a piece lying only in the line
                // ending gets empty text.
                string text = current == line.ByteOffset && contentEnd == line.ContentEndByteOffset
                    ? line.Text
                    : contentEnd > current ? source.SegmentText(line, current) : string.Empty;
                // The line ending is sliced by byte distance past the content end, so each ending
                // character is indexed as one byte.
                string ending = end > line.ContentEndByteOffset
                    ? line.LineEnding[Math.Max(0, current - line.ContentEndByteOffset)..(end - line.ContentEndByteOffset)]
                    : string.Empty;
                _originalPieces.Add(new Piece(text, ending, range.Encoding, current, end - current));
                current = end;
                if (end == range.End)
                    rangeIndex++;
            }
        }
        // The edited list starts as a separate copy, so later splits leave the original pieces as
        // they were.
        _pieces = new List<Piece>(_originalPieces);
    }

    /// <summary>按原始物理字节替换区间；越过原字符块时先定位真实边界。</summary>
    internal void ReplaceBytes(MprSourceSpan span, string text)
    {
        int start = span.ByteOffset, end = span.EndByteOffset;
        if (start < _source.PreambleLength || end > _source.ByteLength)
            throw new ArgumentOutOfRangeException(nameof(span));
        // startPosition sums the character lengths of the pieces ending at or before start, plus
        // the character offset of start inside the first overlapping piece; length sums the
        // characters covered in each overlapping piece. Example: two 5-byte, 5-character pieces at
        // bytes 0 and 5 and a span of 3 to 7 give startPosition 3 and length 2 + 2, so characters
        // 3 to 7 are replaced.
        int startPosition = 0, length = 0;
        foreach (var piece in _originalPieces)
        {
            int pieceStart = piece.ByteOffset!.Value, pieceEnd = pieceStart + piece.ByteLength;
            if (pieceEnd <= start)
            {
                startPosition += piece.Length;
                continue;
            }
            // An empty span at a piece boundary stops here without counting the next piece, so it
            // becomes an insertion at that boundary.
            if (pieceStart >= end)
                break;
            int replaceStart = Math.Max(start, pieceStart), replaceEnd = Math.Min(end, pieceEnd);
            int localStart = CharacterOffset(piece, replaceStart - pieceStart);
            startPosition += localStart;
            if (replaceStart != replaceEnd)
                length += CharacterOffset(piece, replaceEnd - pieceStart) - localStart;
        }
        // The inserted text takes the encoding in effect at the start byte.
        Replace(startPosition, startPosition + length, text, _source.EncodingAtOffset(start));
    }

    /// <summary>
    /// Maps a byte count measured from a piece's start to a character count inside that piece; 0
    /// and the full byte length are answered without decoding.
    /// </summary>
    private int CharacterOffset(Piece piece, int byteLength)
    {
        if (byteLength == 0)
            return 0;
        if (byteLength == piece.ByteLength)
            return piece.Length;
        var raw = _source.UnsafeSpan.Slice(piece.ByteOffset!.Value, piece.ByteLength);
        // Stateless ASCII-compatible encodings can count the characters of the prefix bytes
        // directly.
        if (MprSourceReader.IsSafeStatelessAsciiCompatible(piece.Encoding))
            return piece.Encoding.GetCharCount(raw[..byteLength]);
        // Otherwise, the prefix is matched against the piece's text and line ending under the
        // decoder context at the piece start. The result is accepted only if it fits within the
        // piece and converting it back gives the same byte count; anything else throws
        // InvalidDataException.
        var context = _source.PieceContext(piece.ByteOffset!.Value);
        var text = piece.Text + piece.LineEnding;
        int pieceLength = MprSourceReader.MatchPrefix(piece.Encoding, context, raw[..byteLength], text);
        if ((uint)pieceLength > (uint)piece.Length || _source.PiecePrefixLength(piece.ByteOffset!.Value, pieceLength) != byteLength)
            throw new InvalidDataException("源字节位置无法对应到独立的字符边界。");
        return pieceLength;
    }

    /// <summary>
    /// Inverse of CharacterOffset: the byte length of a piece's first length characters. Inserted
    /// pieces have no original bytes and give 0.
    /// </summary>
    private int OriginalPrefixLength(Piece piece, int length)
    {
        if (piece.ByteOffset is not int start)
            return 0;
        // Here the text's characters are encoded, and each line-ending character beyond the text
        // adds one byte. Example: length 5 on a piece with 3 text characters gives the byte count
        // of those 3, plus 2.
        if (MprSourceReader.IsSafeStatelessAsciiCompatible(piece.Encoding))
        {
            int characters = Math.Min(length, piece.Text.Length);
            return piece.Encoding.GetByteCount(piece.Text.AsSpan(0, characters)) + (length - characters);
        }
        // Otherwise, the byte length comes from the source's prefix lookup, and DecodesAt must
        // confirm that those bytes decode to exactly that many characters of the piece in its
        // decoder context, or the cut is rejected.
        int actual = _source.PiecePrefixLength(start, length);
        if (!MprSourceReader.DecodesAt(piece.Encoding, _source.PieceContext(start),
            _source.UnsafeSpan.Slice(start, piece.ByteLength), actual, (piece.Text + piece.LineEnding).AsSpan(), length))
            throw new InvalidDataException("此处切分会改变源编码的状态或原始字节。");
        return actual;
    }

    /// <summary>按新文本坐标替换。</summary>
    internal void Replace(int startLine, int startColumn, int endLine, int endColumn, string text)
    {
        // Both ends are converted against the current edited pieces, so the line and column
        // arguments refer to the text after earlier edits.
        int start = Position(startLine, startColumn);
        int end = Position(endLine, endColumn);
        if (end < start)
            throw new ArgumentOutOfRangeException(nameof(endLine));
        // The new text takes the encoding of the piece containing start. A start on a piece
        // boundary picks the following piece, and a start at the very end falls back to the
        // encoding at the source's end offset.
        int position = 0;
        var encoding = _source.EncodingAtOffset(_source.ByteLength);
        foreach (var piece in _pieces)
        {
            if (position + piece.Length > start)
            {
                encoding = piece.Encoding;
                break;
            }
            position += piece.Length;
        }
        Replace(start, end, text, encoding);
    }

    /// <summary>
    /// Splitting at start can insert a piece, so end is located afterwards in the updated list, and
    /// end &gt;= start keeps endIndex &gt;= startIndex. Empty text makes this a pure deletion;
    /// start equal to end with text makes it an insertion.
    /// </summary>
    private void Replace(int start, int end, string text, Encoding encoding)
    {
        ArgumentNullException.ThrowIfNull(text);
        int startIndex = Split(start);
        int endIndex = Split(end);
        _pieces.RemoveRange(startIndex, endIndex - startIndex);
        if (text.Length > 0)
            _pieces.Insert(startIndex, new Piece(text, string.Empty, encoding, null, 0));
    }

    /// <summary>
    /// Returns the index of the piece that begins at position, cutting a piece in two when position
    /// falls inside it; position equal to the total length returns Count, and anything beyond that
    /// throws.
    /// </summary>
    private int Split(int position)
    {
        int current = 0;
        for (int i = 0; i < _pieces.Count; i++)
        {
            var piece = _pieces[i];
            if (position == current)
            {
                // A zero-character piece that still holds original bytes sits at this position;
                // its bytes could belong to either side, so the cut is refused.
                if (piece.Length == 0 && piece.ByteLength > 0)
                    throw new InvalidDataException("编辑位置无法确定不可见原字节的归属。");
                return i;
            }
            if (position < current + piece.Length)
            {
                // Example: text "abc" with ending "\r\n" cut at 4 gives "abc" + "\r" and "" +
                // "\n". The byte split comes from OriginalPrefixLength, and the right half's byte
                // offset moves forward by that many bytes.
                int local = position - current;
                int textLength = Math.Min(local, piece.Text.Length);
                int endingLength = local - textLength;
                int prefixLength = OriginalPrefixLength(piece, local);
                _pieces[i] = piece with { Text = piece.Text[..textLength], LineEnding = piece.LineEnding[..endingLength], ByteLength = prefixLength };
                _pieces.Insert(i + 1, piece with
                {
                    Text = piece.Text[textLength..],
                    LineEnding = piece.LineEnding[endingLength..],
                    ByteOffset = piece.ByteOffset is { } byteOffset ? byteOffset + prefixLength : null,
                    ByteLength = piece.ByteLength - prefixLength,
                });
                return i + 1;
            }
            current += piece.Length;
        }
        if (position != current)
            throw new ArgumentOutOfRangeException(nameof(position));
        return _pieces.Count;
    }

    /// <summary>
    /// Writes the preamble, then each piece: original pieces copy their byte span untouched, and
    /// inserted pieces are encoded from their text. Zero-byte pieces are skipped, so they neither
    /// open nor close a run.
    /// </summary>
    internal MprSourceText Build(CancellationToken token)
    {
        int fallbackCodePage = _source.PrimaryCodePage;
        // hasBoundary turns on when the primary encoding, or any encoding a run switches to, fails
        // the stateless ASCII-compatible test; only then are decode failures wrapped and the
        // decoded lines compared with the pieces.
        bool hasBoundary = !MprSourceReader.IsSafeStatelessAsciiCompatible(_source.PrimaryEncoding);
        using var output = new MemoryStream(_source.ByteLength);
        var original = _source.UnsafeSpan;
        output.Write(original[.._source.PreambleLength]);
        var runs = new List<MprEncodingRun>();
        int runCodePage = fallbackCodePage, runLength = 0;
        foreach (var piece in _pieces)
        {
            token.ThrowIfCancellationRequested();
            int length;
            if (piece.ByteOffset is int byteOffset)
            {
                length = piece.ByteLength;
                output.Write(original.Slice(byteOffset, length));
            }
            else
            {
                byte[] encoded = piece.Encoding.GetBytes(piece.Text);
                length = encoded.Length;
                output.Write(encoded);
            }

            if (length == 0)
                continue;
            if (piece.Encoding.CodePage != runCodePage)
            {
                if (runLength > 0)
                    runs.Add(new MprEncodingRun(runLength, runCodePage));
                runCodePage = piece.Encoding.CodePage;
                hasBoundary |= !MprSourceReader.IsSafeStatelessAsciiCompatible(piece.Encoding);
                runLength = 0;
            }
            runLength += length;
        }
        if (runLength > 0)
            runs.Add(new MprEncodingRun(runLength, runCodePage));
        var bytes = output.ToArray();
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        var decoding = new MprSourceDecoding(hash, fallbackCodePage, _source.HasBom, runs, _source.EncodingInferred);
        MprSourceText edited;
        try
        {
            // A DecoderFallbackException from decoding the joined bytes becomes
            // InvalidDataException only when hasBoundary is set; otherwise it escapes as is.
            edited = MprSourceReader.Restore(_source.ActualPath, _source.SourceIdentity, bytes,
                decoding, hash, verifyRoundtrip: true, token);
        }
        catch (DecoderFallbackException exception) when (hasBoundary)
        {
            throw new InvalidDataException("相邻片段不能按源编码连续解码。", exception);
        }
        // The restored text is compared with the piece texts, so joined bytes that decode
        // differently from what was written are rejected.
        if (hasBoundary && !MatchesEdits(edited.Lines))
            throw new InvalidDataException("按标准码页恢复的文本与编辑内容不一致。");
        return edited;
    }

    /// <summary>
    /// Streams every piece's text and line ending through a cursor over the decoded lines,
    /// returning false at the first mismatch or when the lines run out.
    /// </summary>
    private bool MatchesEdits(IReadOnlyList<MprSourceLine> lines)
    {
        int lineIndex = 0, column = 0;
        // Compares expected against the current line from column onward, first its text and then
        // its ending, and moves to the next line when both are used up; one expected span may
        // cross several lines.
        bool Match(ReadOnlySpan<char> expected)
        {
            while (!expected.IsEmpty)
            {
                if (lineIndex == lines.Count)
                    return false;
                var record = lines[lineIndex];
                var actual = column < record.Text.Length
                    ? record.Text.AsSpan(column)
                    : record.LineEnding.AsSpan(column - record.Text.Length);
                int length = Math.Min(expected.Length, actual.Length);
                if (!expected[..length].SequenceEqual(actual[..length]))
                    return false;
                expected = expected[length..];
                column += length;
                if (column == record.Text.Length + record.LineEnding.Length)
                {
                    lineIndex++;
                    column = 0;
                }
            }
            return true;
        }

        foreach (var piece in _pieces)
        {
            if (!Match(piece.Text) || !Match(piece.LineEnding))
                return false;
        }
        // Success needs every line consumed, or only one trailing line left that has neither text
        // nor ending.
        return lineIndex == lines.Count ||
            (lineIndex == lines.Count - 1 && column == 0 &&
             lines[lineIndex].Text.Length == 0 && lines[lineIndex].LineEnding.Length == 0);
    }

    private int Position(int line, int column)
    {
        if (line < 1 || column < 0)
            throw new ArgumentOutOfRangeException(nameof(line));
        int currentLine = 1, currentColumn = 0, position = 0;
        char previous = '\0';
        foreach (var piece in _pieces)
        {
            int start = 0;
            // Original pieces on earlier lines have their text skipped whole, without checking it
            // for breaks; only line endings and inserted text are scanned character by character.
            if (piece.ByteOffset is not null && currentLine < line && piece.Text.Length > 0)
            {
                start = piece.Text.Length;
                currentColumn += start;
                position += start;
                previous = piece.Text[^1];
            }
            while (start < piece.Length)
            {
                char current = start < piece.Text.Length ? piece.Text[start] : piece.LineEnding[start - piece.Text.Length];
                // The \n of a \r\n pair was already counted by the \r, so no line advance and no
                // position match happen between them.
                if (previous == '\r' && current == '\n')
                {
                    previous = current;
                }
                else
                {
                    if (currentLine == line && currentColumn == column)
                    {
                        // A column landing between a high and a low surrogate would split the
                        // pair.
                        if (char.IsHighSurrogate(previous) && char.IsLowSurrogate(current))
                            throw new ArgumentOutOfRangeException(nameof(column));
                        return position;
                    }
                    previous = current;
                    // Reaching a break while still on the target line means the column is past the
                    // line's end.
                    if (current is '\r' or '\n')
                    {
                        if (currentLine == line)
                            throw new ArgumentOutOfRangeException(nameof(column));
                        currentLine++;
                        currentColumn = 0;
                    }
                    else
                    {
                        currentColumn++;
                    }
                }
                start++;
                position++;
            }
        }
        // Past the last character, only the exact end of the text is accepted.
        if (currentLine != line)
            throw new ArgumentOutOfRangeException(nameof(line));
        if (currentColumn != column)
            throw new ArgumentOutOfRangeException(nameof(column));
        return position;
    }

    /// <summary>
    /// Stateless output piece: with Text null, Offset and Length are a byte slice of the source;
    /// otherwise they slice Text in characters, and BuildStateless encodes it.
    /// </summary>
    internal readonly record struct OutputPiece(Encoding Encoding, int Offset, int Length, string? Text = null);

    /// <summary>
    /// One contiguous part of the edited text in a single encoding. ByteOffset is null for inserted
    /// text; for original pieces, ByteOffset and ByteLength locate the source bytes the piece came
    /// from.
    /// </summary>
    private readonly record struct Piece(
        string Text,
        string LineEnding,
        Encoding Encoding,
        int? ByteOffset,
        int ByteLength)
    {
        /// <summary>
        /// Length in characters, line ending included; the positions in Replace and Split are sums
        /// of these.
        /// </summary>
        public int Length => Text.Length + LineEnding.Length;
    }
}
