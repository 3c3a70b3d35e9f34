/*
 * Holds the editable text as a height-balanced binary tree of pieces whose in-order sequence is
 * the current document. Each piece points either into the decoded source lines, together with its
 * byte span, or into an inserted string. The constructor rebuilds this sequence from a baseline of
 * output pieces by slicing source-backed pieces to the requested byte ranges. Replace turns a line
 * and column range into character positions, splits the tree there and joins in the new text.
 * Every node caches its subtree's length, line breaks and edge characters, and OutputPieces walks
 * the tree in order, merging neighbours for writing out.
 */
using System.Text;

namespace EvdeRa;

/// <summary>
/// The tree is not persistent: Split, Join and the rotations rewrite the Left and Right links of
/// existing nodes, so only _root describes the current text after an edit.
/// </summary>
internal sealed class MprPieceTree
{
    /// <summary>
    /// Most characters one piece may hold; BlockLength may cut a block one shorter to keep a pair
    /// together, and Replace stores text up to this length as a single piece.
    /// </summary>
    private const int BlockSize = 2048;
    private readonly MprSourceText _source;
    /// <summary>
    /// Null when the document is empty; summary lookups treat a null node as length zero with no
    /// breaks.
    /// </summary>
    private Node? _root;
    /// <summary>
    /// Counter giving each inserted string its own non-zero id; zero marks a piece backed by source
    /// bytes.
    /// </summary>
    private int _insertionId;

    /// <summary>
    /// The baseline must list byte ranges in increasing order, because one enumerator over the
    /// source pieces is shared across all entries and never rewinds.
    /// </summary>
    internal MprPieceTree(
        MprSourceText source,
        IEnumerable<MprSourceBuffer.OutputPiece> baseline,
        CancellationToken token)
    {
        _source = source;
        List<Piece> pieces = new(source.LineCount);
        using IEnumerator<Piece> originals = OriginalPieces(token).GetEnumerator();
        // Stays true across baseline entries, so a source piece that straddles two byte ranges is
        // reused for the next range.
        bool hasOriginal = false;
        foreach (MprSourceBuffer.OutputPiece output in baseline)
        {
            token.ThrowIfCancellationRequested();
            if (output.Text is { } replacement)
            {
                AddInsertion(pieces, replacement.Substring(output.Offset, output.Length), output.Encoding, token);
                continue;
            }

            int end = output.Offset + output.Length;
            if (!hasOriginal)
            {
                hasOriginal = originals.MoveNext();
            }
            // Source pieces that end at or before this range's start fail the overlap test below
            // and are skipped.
            while (hasOriginal && originals.Current.ByteOffset < end)
            {
                Piece original = originals.Current;
                int originalEnd = original.ByteOffset + original.ByteLength;
                int from = Math.Max(output.Offset, original.ByteOffset);
                // Example: a source piece over bytes 100..150 and a range 120..140 give from 120
                // and length 20, so SliceBytes keeps 120..140; since 150 passes 140 the loop stops
                // without advancing, and a next range 140..200 takes 140..150 of the same piece.
                if (from < originalEnd)
                {
                    int length = Math.Min(end, originalEnd) - from;
                    pieces.Add(length == original.ByteLength
                        ? original
                        : SliceBytes(original, from, length));
                }
                if (originalEnd > end)
                {
                    break;
                }
                hasOriginal = originals.MoveNext();
            }
        }
        // Pieces are already in document order, so a midpoint build yields a balanced tree with no
        // rotations.
        _root = BuildBalanced(pieces, 0, pieces.Count, token);
    }

    /// <summary>
    /// Lines are 1-based and columns are 0-based character offsets within the line; the characters
    /// from start to end are removed and text takes their place, so an empty text only deletes.
    /// </summary>
    internal void Replace(int startLine, int startColumn,
                          int endLine, int endColumn,
                          string text, CancellationToken token)
    {
        int start = Position(startLine, startColumn);
        int end = Position(endLine, endColumn);
        if (end < start)
        {
            throw new ArgumentOutOfRangeException(nameof(endLine));
        }
        ArgumentNullException.ThrowIfNull(text);
        Summary whole = SummaryOf(_root);
        // New text takes the encoding of the piece holding the character at start; at the very end
        // there is no such piece, so the source's encoding at its last byte offset is used.
        Encoding encoding = start == whole.Length
            ? _source.EncodingAtOffset(_source.ByteLength)
            : FindPiece(start, out _).Encoding;

        (Node? before, Node? right) = Split(_root, start);
        // Splitting the right part at the range length leaves the removed characters in the first
        // half, which is dropped.
        Node? removedAndAfter = Split(right, end - start).Item2;
        Node? inserted = null;

        // Short text becomes one piece; longer text is cut by AddInsertion into blocks under one
        // shared id.
        if (text.Length is > 0 and <= BlockSize)
        {
            inserted = new Node(new Piece(text, 0, text.Length, encoding,
                                           InsertionId: ++_insertionId)).Update();
        }
        else if (text.Length > 0)
        {
            List<Piece> pieces = [];
            AddInsertion(pieces, text, encoding, token);
            inserted = BuildBalanced(pieces, 0, pieces.Count, token);
        }

        _root = Concat(Concat(before, inserted), removedAndAfter);
    }

    /// <summary>
    /// Yields source-backed pieces in increasing byte order: each line's content is cut into blocks
    /// of at most BlockSize characters and its line ending follows as its own piece, with extra
    /// cuts wherever a decoding range starts or ends inside the line.
    /// </summary>
    private IEnumerable<Piece> OriginalPieces(
        CancellationToken token)
    {
        int rangeIndex = 0;
        foreach (MprSourceLine line in _source.Lines)
        {
            int offset = line.ByteOffset;
            int charOffset = 0;
            while (offset < line.EndByteOffset)
            {
                token.ThrowIfCancellationRequested();
                // rangeIndex advances only when offset reaches the current range's end, so one
                // range can span many lines and one line can span several ranges.
                MprEncodedRange range = _source.DecodingRanges[rangeIndex];
                int textEnd = Math.Min(line.ContentEndByteOffset, range.End);
                if (offset < textEnd)
                {
                    // When the whole content lies in one range its character count is the line
                    // text's length; otherwise the byte slice is decoded to count its characters.
                    // charOffset is not reset between ranges, so it keeps indexing the same line
                    // text.
                    int charCount = offset == line.ByteOffset
                                    && textEnd == line.ContentEndByteOffset
                        ? line.Text.Length
                        : range.Encoding.GetCharCount(
                            _source.UnsafeSpan[offset..textEnd]);
                    int limit = charOffset + charCount;
                    while (charOffset < limit)
                    {
                        token.ThrowIfCancellationRequested();
                        int length = BlockLength(line.Text, charOffset, limit);
                        // The last block takes all bytes left up to textEnd and earlier blocks
                        // re-encode their characters, so the blocks' byte spans tile the slice
                        // with no gap.
                        int bytes = charOffset + length == limit
                            ? textEnd - offset
                            : range.Encoding.GetByteCount(
                                line.Text.AsSpan(charOffset, length));
                        yield return new Piece(line.Text, charOffset, length,
                                               range.Encoding, offset, bytes);
                        charOffset += length;
                        offset += bytes;
                    }
                }

                int end = Math.Min(line.EndByteOffset, range.End);
                if (offset < end)
                {
                    // The line-ending piece uses the byte distance past the content end as its
                    // start within LineEnding and its byte count as its character count.
                    yield return new Piece(line.LineEnding,
                                           offset - line.ContentEndByteOffset,
                                           end - offset,
                                           range.Encoding, offset, end - offset);
                    offset = end;
                }
                if (offset == range.End)
                {
                    rangeIndex++;
                }
            }
        }
    }

    /// <summary>
    /// Narrows a source piece to a byte subrange by decoding the bytes before and inside it in the
    /// piece's encoding to get the matching character start and length.
    /// </summary>
    private Piece SliceBytes(Piece piece, int offset, int length)
    {
        System.Text.Encoding encoding = piece.Encoding;
        int before, span;
        before = encoding.GetCharCount(_source.UnsafeSpan[piece.ByteOffset..offset]);
        span = encoding.GetCharCount(_source.UnsafeSpan[offset..(offset + length)]);
        return piece with { Start = piece.Start + before, Length = span, ByteOffset = offset, ByteLength = length };
    }

    /// <summary>
    /// All blocks share one new id and follow each other in the same string, so OutputPieces can
    /// fuse them back into one run.
    /// </summary>
    private void AddInsertion(List<Piece> pieces, string text, Encoding encoding, CancellationToken token)
    {
        int insertionId = ++_insertionId;
        for (int start = 0; start < text.Length;)
        {
            token.ThrowIfCancellationRequested();
            int length = BlockLength(text, start, text.Length);
            pieces.Add(new Piece(text, start, length, encoding, InsertionId: insertionId));
            start += length;
        }
    }

    /// <summary>
    /// Example: with 5000 characters left the block is 2048, but if characters 2047 and 2048 are CR
    /// and LF, or a high and low surrogate, it becomes 2047, so the pair stays in one piece and
    /// per-block byte counts match its real encoding.
    /// </summary>
    private static int BlockLength(string text, int start, int limit)
    {
        int length = Math.Min(BlockSize, limit - start);
        int end = start + length;
        if (end < limit && ((text[end - 1] == '\r' && text[end] == '\n')
                         || (char.IsHighSurrogate(text[end - 1])
                             && char.IsLowSurrogate(text[end]))))
        {
            length--;
        }
        return length;
    }

    /// <summary>
    /// Line may be one past the last break, which is the final unterminated line.
    /// </summary>
    private int Position(int line, int column)
    {
        Summary summary = SummaryOf(_root);
        if (line < 1 || column < 0 || line - 1 > summary.Breaks)
        {
            throw new ArgumentOutOfRangeException(nameof(line));
        }
        int lineStart = line == 1 ? 0 : BreakPosition(line - 1) + 1;
        if (line > 1 && lineStart < summary.Length
            && CharAt(lineStart - 1) == '\r' && CharAt(lineStart) == '\n')
        {
            lineStart++;
        }
        // The last line has no closing break, so it ends at the text length.
        int lineEnd = line > summary.Breaks
            ? summary.Length
            : BreakPosition(line);
        if (column > lineEnd - lineStart)
        {
            throw new ArgumentOutOfRangeException(nameof(column));
        }
        int position = lineStart + column;
        // A column landing between a high and low surrogate is rejected so no edit splits a
        // surrogate pair.
        if (position > 0 && position < summary.Length
            && char.IsHighSurrogate(CharAt(position - 1))
            && char.IsLowSurrogate(CharAt(position)))
        {
            throw new ArgumentOutOfRangeException(nameof(column));
        }
        return position;
    }

    /// <summary>
    /// Returns the position of the 1-based ordinal-th break, at the CR of a CRLF; ordinal must not
    /// exceed the total break count, as Position ensures. previous carries the character before the
    /// current subtree so an LF closing a CRLF across pieces is not counted twice.
    /// </summary>
    private int BreakPosition(int ordinal)
    {
        Node? node = _root;
        char previous = '\0';
        int offset = 0;
        while (true)
        {
            Summary left = SummaryOf(node!.Left);
            int leftBreaks = left.BreaksAfter(previous);
            if (ordinal <= leftBreaks)
            {
                node = node.Left;
                continue;
            }
            ordinal -= leftBreaks;
            offset += left.Length;
            if (left.Length > 0)
            {
                previous = left.Last;
            }

            int ownBreaks = node.Own.BreaksAfter(previous);
            if (ordinal <= ownBreaks)
            {
                var text = node.Piece.Characters;
                // An LF at the start of this piece that follows a CR belongs to an earlier break,
                // so the scan starts past it.
                int found = previous == '\r' && text[0] == '\n' ? 1 : 0;
                while (true)
                {
                    found += text[found..].IndexOfAny(['\r', '\n']);
                    if (--ordinal == 0)
                    {
                        return offset + found;
                    }
                    // Skips the whole break just found, two characters for CRLF, so its LF is not
                    // taken as the next break.
                    found += text[found] == '\r'
                        && found + 1 < text.Length
                        && text[found + 1] == '\n' ? 2 : 1;
                }
            }
            ordinal -= ownBreaks;
            offset += node.Own.Length;
            previous = node.Own.Last;
            node = node.Right;
        }
    }

    private char CharAt(int position)
    {
        Piece piece = FindPiece(position, out int local);
        return piece.Text[piece.Start + local];
    }

    /// <summary>
    /// Descends by character counts; position must be below the text length, as both callers check.
    /// </summary>
    private Piece FindPiece(int position, out int local)
    {
        Node? node = _root;
        while (true)
        {
            int left = SummaryOf(node!.Left).Length;
            if (position < left)
            {
                node = node.Left;
                continue;
            }
            position -= left;
            if (position < node.Piece.Length)
            {
                local = position;
                return node.Piece;
            }
            position -= node.Piece.Length;
            node = node.Right;
        }
    }

    private static Node? BuildBalanced(List<Piece> pieces,
                                       int start, int end,
                                       CancellationToken token)
    {
        if (start == end)
        {
            return null;
        }
        token.ThrowIfCancellationRequested();
        int mid = start + (end - start) / 2;
        return new Node(pieces[mid])
        {
            Left = BuildBalanced(pieces, start, mid, token),
            Right = BuildBalanced(pieces, mid + 1, end, token),
        }.Update();
    }

    /// <summary>
    /// Cuts the tree into the first position characters and the rest, reusing nodes through Join;
    /// only a piece straddling the cut is replaced by two new nodes.
    /// </summary>
    private static (Node? left, Node? right) Split(Node? node, int position)
    {
        if (position == 0)
        {
            return (null, node);
        }
        Summary summary = SummaryOf(node);
        if (position == summary.Length)
        {
            return (node, null);
        }
        Node left = node!.Left!, right = node.Right!;
        int leftLength = SummaryOf(left).Length;
        if (position < leftLength)
        {
            (Node? leftLeft, Node? leftRight) = Split(left, position);
            return (leftLeft, Join(leftRight, node, right));
        }
        int local = position - leftLength;
        Piece piece = node.Piece;
        if (local == 0)
        {
            return (left, Join(null, node, right));
        }
        if (local > piece.Length)
        {
            (Node? rightLeft, Node? rightRight) = Split(right, local - piece.Length);
            return (Join(left, node, rightLeft), rightRight);
        }
        if (local == piece.Length)
        {
            return (Join(left, node, null), right);
        }

        // Only source-backed pieces carry byte spans: the first part's byte length comes from
        // encoding its characters and the second part starts that many bytes later, while inserted
        // pieces keep zero byte fields.
        int firstBytes = piece.InsertionId == 0
            ? piece.Encoding.GetByteCount(piece.Characters[..local])
            : 0;
        Node first = new(piece with { Length = local, ByteLength = firstBytes });
        Node second = new(piece with
        {
            Start = piece.Start + local,
            Length = piece.Length - local,
            ByteOffset = piece.ByteOffset + firstBytes,
            ByteLength = piece.ByteLength - firstBytes,
        });
        return (Join(left, first, null), Join(null, second, right));
    }

    /// <summary>
    /// Every node of left precedes every node of right; the first node of right is detached and
    /// used as the middle of Join.
    /// </summary>
    private static Node? Concat(Node? left, Node? right)
    {
        if (left is null)
        {
            return right;
        }
        if (right is null)
        {
            return left;
        }
        Node? first;
        Node? remaining = RemoveFirst(right, out first);
        return Join(left, first!, remaining);
    }

    /// <summary>
    /// Detaches the leftmost node, rebalancing each ancestor on the way back up.
    /// </summary>
    private static Node? RemoveFirst(Node node, out Node first)
    {
        if (node.Left is null)
        {
            first = node;
            return node.Right;
        }
        node.Left = RemoveFirst(node.Left, out first!);
        return Balance(node);
    }

    /// <summary>
    /// Walks down the spine of the taller tree until heights differ by at most one, hangs left,
    /// middle and right there, then rebalances each node on the path back up; middle's old links
    /// are overwritten.
    /// </summary>
    private static Node Join(Node? left, Node middle, Node? right)
    {
        if (Height(left) > Height(right) + 1)
        {
            left!.Right = Join(left.Right, middle, right);
            return Balance(left);
        }
        if (Height(right) > Height(left) + 1)
        {
            right!.Left = Join(left, middle, right.Left);
            return Balance(right);
        }
        middle.Left = left;
        middle.Right = right;
        return middle.Update();
    }

    /// <summary>
    /// Uses a double rotation when the heavy child leans the other way; every path also refreshes
    /// the cached height and summary.
    /// </summary>
    private static Node Balance(Node node)
    {
        int balance = Height(node.Left) - Height(node.Right);
        if (balance > 1)
        {
            Node left = node.Left!;
            if (Height(left.Right) > Height(left.Left))
            {
                node.Left = RotateLeft(left);
            }
            return RotateRight(node);
        }
        if (balance < -1)
        {
            Node right = node.Right!;
            if (Height(right.Left) > Height(right.Right))
            {
                node.Right = RotateRight(right);
            }
            return RotateLeft(node);
        }
        return node.Update();
    }

    /// <summary>
    /// The demoted node is updated before its new parent, whose summary reads it.
    /// </summary>
    private static Node RotateLeft(Node node)
    {
        Node child = node.Right!;
        node.Right = child.Left;
        child.Left = node.Update();
        return child.Update();
    }

    private static Node RotateRight(Node node)
    {
        Node child = node.Left!;
        node.Left = child.Right;
        child.Right = node.Update();
        return child.Update();
    }

    private static int Height(Node? node) => node?.Height ?? 0;
    private static Summary SummaryOf(Node? node) => node?.Subtree ?? default;

    /// <summary>
    /// Walks the nodes in order with an explicit stack and merges neighbours before yielding, so
    /// blocks cut from one insertion or one contiguous byte range come out as one output piece.
    /// </summary>
    internal IEnumerable<MprSourceBuffer.OutputPiece> OutputPieces(
        CancellationToken token)
    {
        Stack<Node> stack = new();
        Node? node = _root;
        Piece current = default;
        while (node is not null || stack.Count > 0)
        {
            while (node is not null)
            {
                stack.Push(node);
                node = node.Left;
            }
            token.ThrowIfCancellationRequested();
            node = stack.Pop();
            Piece next = node.Piece;
            node = node.Right;
            // current starts as the default piece, whose zero length marks that nothing is held
            // yet.
            if (current.Length <= 0)
            {
                current = next;
                continue;
            }
            // Inserted pieces merge only when they come from the same insertion and continue in
            // the same string.
            if (current.InsertionId != 0 && current.InsertionId == next.InsertionId
                && current.Start + current.Length == next.Start)
            {
                current = current with { Length = current.Length + next.Length };
                continue;
            }
            // Source pieces merge when their byte spans touch and their code pages match; only the
            // byte length grows, since a source output is read from bytes, and Length stays that
            // of the first piece.
            if (current.InsertionId == 0 && next.InsertionId == 0
                && current.ByteOffset + current.ByteLength == next.ByteOffset
                && current.Encoding.CodePage == next.Encoding.CodePage)
            {
                current = current with { ByteLength = current.ByteLength + next.ByteLength };
                continue;
            }
            yield return current.ToOutput();
            current = next;
        }
        if (current.Length > 0)
        {
            yield return current.ToOutput();
        }
    }

    /// <summary>
    /// ByteOffset and ByteLength locate a source piece in the original bytes and stay zero for
    /// inserted pieces, which carry a non-zero InsertionId.
    /// </summary>
    private readonly record struct Piece(
        string Text,
        int Start,
        int Length,
        Encoding Encoding,
        int ByteOffset = 0,
        int ByteLength = 0,
        int InsertionId = 0)
    {
        internal ReadOnlySpan<char> Characters => Text.AsSpan(Start, Length);

        internal MprSourceBuffer.OutputPiece ToOutput() =>
            InsertionId != 0
                ? new MprSourceBuffer.OutputPiece(Encoding, Start, Length, Text)
                : new MprSourceBuffer.OutputPiece(Encoding, ByteOffset, ByteLength,
                                                  null);
    }

    /// <summary>
    /// Caches a run's character count, its line breaks with CRLF, CR and LF each counted once, and
    /// its first and last characters, so two summaries combine without rescanning.
    /// </summary>
    private readonly record struct Summary(int Length, int Breaks,
                                           char First, char Last)
    {
        /// <summary>
        /// The span must be non-empty, since its first and last characters are read.
        /// </summary>
        internal static Summary Of(ReadOnlySpan<char> text)
        {
            int breaks = 0;
            for (ReadOnlySpan<char> rest = text; !rest.IsEmpty;)
            {
                int index = rest.IndexOfAny(['\r', '\n']);
                if (index < 0)
                {
                    break;
                }
                breaks++;
                int length = rest[index] == '\r' && index + 1 < rest.Length
                    && rest[index + 1] == '\n' ? 2 : 1;
                rest = rest[(index + length)..];
            }
            return new Summary(text.Length, breaks, text[0], text[^1]);
        }

        /// <summary>
        /// Example: "a\r" and "\nb" each count one break, but the LF closes the CRLF already
        /// counted, so combined they count 1 + 0 = 1.
        /// </summary>
        internal int BreaksAfter(char previous) =>
            Breaks - (previous == '\r' && First == '\n' ? 1 : 0);

        /// <summary>
        /// An empty summary, such as a null node's default, acts as an identity.
        /// </summary>
        internal static Summary Combine(Summary left, Summary right)
        {
            if (left.Length == 0)
            {
                return right;
            }
            if (right.Length == 0)
            {
                return left;
            }
            return new Summary(left.Length + right.Length,
                               left.Breaks + right.BreaksAfter(left.Last),
                               left.First, right.Last);
        }
    }

    /// <summary>
    /// Own is computed once from the piece, while Height and Subtree are caches that Update must
    /// refresh whenever Left or Right change.
    /// </summary>
    private sealed class Node(Piece piece)
    {
        internal readonly Piece Piece = piece;
        internal readonly Summary Own = Summary.Of(piece.Characters);
        internal Node? Left;
        internal Node? Right;
        internal int Height;
        internal Summary Subtree;

        /// <summary>
        /// Children must already be up to date, since their cached height and summary are read
        /// here.
        /// </summary>
        internal Node Update()
        {
            Height = 1 + Math.Max(MprPieceTree.Height(Left), MprPieceTree.Height(Right));
            Subtree = Summary.Combine(Summary.Combine(SummaryOf(Left), Own),
                                      SummaryOf(Right));
            return this;
        }
    }
}
