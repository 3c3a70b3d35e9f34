/*
 * Holds one source file's bytes, its decoded lines with their byte offsets, and the ordered byte
 * ranges that each carry their own encoding, and converts between line/column positions, byte
 * offsets and decoded text. GetSpan turns 1-based lines and 0-based character columns into byte
 * spans through Position and GetByteOffset. GetText(span) splits a byte span at range borders and
 * decodes each piece with DecodeSelection. For GB code pages, DecodeSelection checks character
 * alignment with CheckGbStart, AdvanceGb and cached checkpoints. For other encodings it rebuilds
 * the text and compares it with the cached line text. All state is fixed at construction except
 * _indexes, whose GB checkpoint cache is filled lazily and in a thread-safe way; AtPath shares
 * every array with the new instance.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvdeRa;

/// <summary>只读源码快照，持有快照创建时的彻底解码结果。</summary>
public sealed class MprSourceText
{
    /// <summary>
    /// Full file bytes, BOM included; the Bytes property hands out copies, while the Unsafe members
    /// and AtPath share this array.
    /// </summary>
    private readonly byte[] _bytes;
    /// <summary>
    /// Lines must be in byte order, because LineIndex binary-searches them by EndByteOffset.
    /// </summary>
    private readonly MprSourceLine[] _lines;
    /// <summary>
    /// Encoding runs in byte order, searched by End in RangeIndex; IndexSplitLines walks them
    /// without a bounds check, so they must reach past every line's end.
    /// </summary>
    private readonly MprEncodedRange[] _ranges;
    /// <summary>
    /// Null unless the constructor indexed split lines or a GB checkpoint was requested; Splits
    /// never changes after construction, and GbStarts is added on demand.
    /// </summary>
    private LineIndexes? _indexes;
    /// <summary>
    /// Byte spacing of the GB alignment checkpoints kept by GbCheckpoint.
    /// </summary>
    private const int GbStride = 1024;

    internal MprSourceText(string actualPath, string sourceIdentity, byte[] bytes, System.Text.Encoding primaryEncoding,
        bool hasBom, IReadOnlyList<MprSourceLine> lines, MprEncodedRange[] ranges,
        IReadOnlyList<MprDiagnostic> diagnostics, bool hasSubLineEncodingSplits = false, string? contentFingerprint = null)
    {
        ActualPath = actualPath;
        SourceIdentity = sourceIdentity;
        _bytes = bytes;
        PrimaryEncoding = primaryEncoding;
        PrimaryEncodingName = primaryEncoding.WebName;
        HasBom = hasBom;
        _lines = lines.ToArray();
        _ranges = ranges;
        // 多数源码的行内没有编码分段，调用方已经在行对象上记录了逐行标志。
        if (hasSubLineEncodingSplits) _indexes = new LineIndexes { Splits = IndexSplitLines() };
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics);
        EncodingInferred = Diagnostics.Any(item => item.Code == "MPR_SOURCE_ENCODING_INFERRED");
        // The default fingerprint is the uppercase hex SHA-256 of all bytes, BOM included.
        ContentFingerprint = contentFingerprint ?? Convert.ToHexString(SHA256.HashData(bytes));
        // Names stay in the order of their first range, and duplicates that differ only in case
        // are dropped, e.g. ranges A, B, A give [A, B].
        EncodingNames = ranges.Length switch
        {
            0 => Array.Empty<string>(),
            1 => MprSnapshotList.ToSnapshotList(new[] { ranges[0].Encoding.WebName }),
            _ => MprSnapshotList.ToSnapshotList(ranges.Select(range => range.Encoding.WebName).Distinct(StringComparer.OrdinalIgnoreCase)),
        };
        DominantLineEnding = GetDominantLineEnding(_lines);
    }

    /// <summary>
    /// Copies every derived value instead of recomputing it; _indexes is shared only if it already
    /// existed when the copy was made.
    /// </summary>
    private MprSourceText(MprSourceText source, string path, string identity)
    {
        ActualPath = path;
        SourceIdentity = identity;
        _bytes = source._bytes;
        _lines = source._lines;
        _ranges = source._ranges;
        PrimaryEncoding = source.PrimaryEncoding;
        _indexes = source._indexes;
        PrimaryEncodingName = source.PrimaryEncodingName;
        EncodingInferred = source.EncodingInferred;
        HasBom = source.HasBom;
        Diagnostics = source.Diagnostics;
        EncodingNames = source.EncodingNames;
        ContentFingerprint = source.ContentFingerprint;
        DominantLineEnding = source.DominantLineEnding;
    }

    private static string GetDominantLineEnding(MprSourceLine[] lines)
    {
        var lf = 0;
        var cr = 0;
        var crlf = 0;
        foreach (var line in lines)
        {
            switch (line.LineEnding)
            {
                case "\n": lf++; break;
                case "\r": cr++; break;
                case "\r\n": crlf++; break;
            }
        }

        // 没有行尾的空文本采用当前环境的常规换行，而不是把缺失当作 LF。
        if (lf == 0 && cr == 0 && crlf == 0)
        {
            return Environment.NewLine;
        }

        // Ties prefer LF, then CR over CRLF: 2 LF and 2 CRLF give "\n", and 0 LF with 3 CR and 3
        // CRLF give "\r". Lines with an empty ending are not counted.
        return lf >= cr && lf >= crlf ? "\n" : cr >= crlf ? "\r" : "\r\n";
    }

    /// <summary>输入路径；在规范化路径后保存。</summary>
    public string ActualPath { get; }

    /// <summary>快照来源；逻辑源码使用 MPR://&lt;SID&gt;。</summary>
    public string SourceIdentity { get; }

    /// <summary>快照主编码的国际 Web 名称。</summary>
    public string PrimaryEncodingName { get; }
    /// <summary>实际使用的编码；混合编码时按字节位置重排。</summary>
    public IReadOnlyList<string> EncodingNames { get; }
    /// <summary>编码数大于 1。</summary>
    public bool HasMixedEncoding => EncodingNames.Count > 1;
    /// <summary>源文件读取时识别的 BOM。</summary>
    public bool HasBom { get; }
    /// <summary>按 LF、CRLF、CR 数量确定的主换行字符串。</summary>
    public string DominantLineEnding { get; }
    /// <summary>最后一行是否以换行结尾。</summary>
    public bool HasFinalLineEnding => _lines.Length > 0 && _lines[^1].LineEnding.Length > 0;
    /// <summary>逻辑源码模式使用的内容哈希，避免同一内容重复登记。</summary>
    public string ContentFingerprint { get; }
    /// <summary>总源码的字节数；BOM 属于此计数。</summary>
    public int ByteLength => _bytes.Length;
    /// <summary>总行数；文本末尾的换行不产生额外空行。</summary>
    public int LineCount => _lines.Length;
    /// <summary>返回源码字节的只读副本。</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes.ToArray();
    /// <summary>创建快照时收集的解码诊断。</summary>
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }
    internal IReadOnlyList<MprSourceLine> Lines => _lines;
    internal ReadOnlySpan<MprEncodedRange> DecodingRanges => _ranges;
    /// <summary>
    /// Three bytes, the length of the UTF-8 preamble that EnsureRestorableEncoding checks for.
    /// </summary>
    internal int PreambleLength => HasBom ? 3 : 0;
    internal ReadOnlySpan<byte> UnsafeSpan => _bytes;
    internal ReadOnlyMemory<byte> UnsafeMemory => _bytes;
    internal System.Text.Encoding PrimaryEncoding { get; }
    internal int PrimaryCodePage
    {
        get
        {
            EnsureRestorableEncoding();
            return PrimaryEncoding.CodePage;
        }
    }
    internal bool HasSubLineEncodingSplits => _indexes?.Splits is not null;
    internal bool EncodingInferred { get; }

    /// <summary>
    /// Throws InvalidDataException unless the primary encoding can be rebuilt from its code page
    /// alone. Stateless ASCII-compatible and standard encodings pass. Any other encoding must match
    /// its strict encoding's web name, start its text right after the preamble, and round-trip the
    /// whole text to the identical bytes in both directions.
    /// </summary>
    internal void EnsureRestorableEncoding()
    {
        if (MprSourceReader.IsSafeStatelessAsciiCompatible(PrimaryEncoding)) return;
        System.Text.Encoding strict;
        try { strict = MprSourceReader.StrictEncoding(PrimaryEncoding.CodePage); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            throw new InvalidDataException("源编码没有可还原的标准码页。", exception);
        }

        // 只接受 .NET 理解的标准码页和名称。自定义 Encoding 对象本身不能被保存成可重建的凭据。
        if (MprSourceReader.IsStandardEncoding(PrimaryEncoding)) return;
        if (!strict.WebName.Equals(PrimaryEncodingName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("源编码名称与标准码页不匹配。");
        // With no lines the body is empty, starting at ByteLength.
        var bodyStart = _lines.Length == 0 ? ByteLength : _lines[0].ByteOffset;
        if (bodyStart != PreambleLength || (HasBom && !_bytes.AsSpan().StartsWith(System.Text.Encoding.UTF8.Preamble)))
            throw new InvalidDataException("解码凭据无法表示自定义编码的前导字节。");
        var body = _bytes.AsSpan(bodyStart);
        var text = GetText();
        // Both directions are compared, because a decode that matches can still re-encode to
        // different bytes.
        if (strict.GetString(body) != text || !strict.GetBytes(text).AsSpan().SequenceEqual(body))
            throw new InvalidDataException("标准码页无法保真还原自定义编码的源文本。");
    }

    /// <summary>返回可投影到 MprDecodingContext 的编码分段。</summary>
    public MprSourceDecoding Decoding
    {
        // Each run keeps only a byte length and a code page; the getter throws whenever
        // EnsureRestorableEncoding does.
        get
        {
            EnsureRestorableEncoding();
            var runs = new MprEncodingRun[_ranges.Length];
            for (var i = 0; i < _ranges.Length; i++) runs[i] = new(_ranges[i].ByteLength, _ranges[i].Encoding.CodePage);
            return new(ContentFingerprint, PrimaryEncoding.CodePage, HasBom, MprSnapshotList.ToSnapshotList(runs), EncodingInferred);
        }
    }

    /// <summary>返回规范化后的全文。</summary>
    public string GetText() => string.Concat(_lines.Select(line => line.Text + line.LineEnding));

    /// <summary>由行列构建 0 起始、右开的位置区间。</summary>
    /// <exception cref="ArgumentOutOfRangeException">行、列或终点无效。</exception>
    public MprSourceSpan GetSpan(int startLine, int startColumn, int endLine, int endColumn)
    {
        // Lines are 1-based and columns are 0-based UTF-16 indexes into the line text, so a column
        // can never point into the line ending.
        var start = Position(startLine, startColumn);
        var end = Position(endLine, endColumn);
        if (end < start) throw new ArgumentOutOfRangeException(nameof(endLine));
        // The span stores the byte offset, the byte length and both line numbers; columns are not
        // kept.
        return new(start, end - start, startLine, endLine);
    }

    private int Position(int number, int column)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        // 空源码或有换行的末行的虚空行 N+1 列 0 对应全文末尾。
        if (number == _lines.Length + 1 && column == 0 && (_lines.Length == 0 || HasFinalLineEnding))
            return ByteLength;
        if (number > _lines.Length) throw new ArgumentOutOfRangeException(nameof(number));
        var line = _lines[number - 1];
        // A column inside a surrogate pair is rejected: in "a😀b", column 2 falls between the two
        // halves of the emoji.
        if (column > line.Text.Length || (column > 0 && column < line.Text.Length
            && char.IsHighSurrogate(line.Text[column - 1]) && char.IsLowSurrogate(line.Text[column])))
            throw new ArgumentOutOfRangeException(nameof(column));
        return GetByteOffset(line, column);
    }

    /// <summary>
    /// Works on cached line text rather than bytes. The first line starts at startColumn, middle
    /// lines are taken whole with their endings, and the last line runs up to endColumn.
    /// </summary>
    internal string GetSelectedText(MprSourceSpan span, int startColumn, int endColumn)
    {
        if (span.StartLine == span.EndLine)
            return startColumn == endColumn ? string.Empty : _lines[span.StartLine - 1].Text[startColumn..endColumn];
        var result = new System.Text.StringBuilder();
        for (var number = span.StartLine; number < span.EndLine; number++)
        {
            var line = _lines[number - 1];
            result.Append(line.Text.AsSpan(number == span.StartLine ? startColumn : 0)).Append(line.LineEnding);
        }

        if (endColumn > 0) result.Append(_lines[span.EndLine - 1].Text.AsSpan(0, endColumn));
        return result.ToString();
    }

    internal System.Text.Encoding EncodingAtOffset(int offset)
    {
        if (_ranges.Length == 0) return PrimaryEncoding;
        // Offsets at or past the last range's end resolve to the last range, e.g. offset ==
        // ByteLength.
        return _ranges[Math.Min(RangeIndex(_ranges, offset), _ranges.Length - 1)].Encoding;
    }

    internal MprSourceText AtPath(string path, string identity) => new(this, path, identity);

    /// <summary>按保存的每个分段编码解码字节区间；消除 .NET ISO-2022 解码器的上下文参数歧义。</summary>
    public string GetText(MprSourceSpan span)
    {
        Validate(span);
        if (span.IsEmpty) return string.Empty;
        var index = RangeIndex(_ranges, span.ByteOffset);
        var end = span.EndByteOffset;
        // The span lies wholly in bytes that no range covers, so nothing is decoded.
        if (index == _ranges.Length || _ranges[index].ByteOffset >= end) return string.Empty;
        var range = _ranges[index];
        // A span inside one range passes its start line as a hint, which spares DecodeSelection a
        // line search.
        if (end <= range.End)
            return DecodeSelection(range, Math.Max(span.ByteOffset, range.ByteOffset), end, span.StartLine);
        // 跨界选区必须拼接各分段的接缝解码，不能把 GB 双字节边界误判为错误码。
        var result = new System.Text.StringBuilder();
        // Each overlapping range is clipped to the span and decoded on its own, so no decoder
        // state crosses a range border.
        for (; index < _ranges.Length && _ranges[index].ByteOffset < end; index++)
        {
            var next = _ranges[index];
            result.Append(DecodeSelection(next, Math.Max(span.ByteOffset, next.ByteOffset), Math.Min(end, next.End)));
        }

        return result.ToString();
    }

    // 只用行缓存已切出或从未被解码过的字符范围；用完整范围解码再按字符切既昂贵又会误拒接缝上的 GB 字节。
    private string DecodeSelection(MprEncodedRange range, int start, int end, int startLine = 0)
    {
        var encoding = range.Encoding;
        // For stateless encodings the bytes decode directly, but a GBK (936) or GB18030 (54936)
        // start inside the range must first be proven to sit on a character boundary.
        if (MprSourceReader.IsSafeStatelessAsciiCompatible(encoding))
        {
            var codePage = encoding.CodePage;
            if ((codePage == 936 || codePage == 54936) && start > range.ByteOffset) CheckGbStart(range, start);
            return encoding.GetString(_bytes, start, end - start);
        }

        var lineIndex = startLine - 1;
        if ((uint)lineIndex >= (uint)_lines.Length || start < _lines[lineIndex].ByteOffset || start >= _lines[lineIndex].EndByteOffset)
            lineIndex = LineIndex(start);
        var first = _lines[lineIndex];
        // When the line's context offset equals its own start and the selection ends inside its
        // leading ASCII run, the bytes are read as plain ASCII.
        if (first.PositionContextOffset == first.ByteOffset && end - first.ByteOffset <= first.DirectAsciiLength)
            return System.Text.Encoding.ASCII.GetString(_bytes, start, end - start);
        // A whole range starts in the decoder's initial state, so it needs no check.
        if (start == range.ByteOffset && end == range.End)
            return encoding.GetString(_bytes, start, end - start);
        var last = LineIndex(end - 1);
        var firstColumn = VisibleColumn(first, range, start);
        var lastColumn = VisibleColumn(_lines[last], range, end);
        string decoded;
        // A decoder started mid-range begins in the initial shift state; a fallback error there is
        // reported as a dependence on earlier state.
        try { decoded = encoding.GetString(_bytes, start, end - start); }
        catch (DecoderFallbackException exception) when (start > range.ByteOffset)
        {
            throw new InvalidDataException("源字节选区依赖前序移位状态。", exception);
        }

        // The fresh decode must reproduce the cached line text from firstColumn to lastColumn,
        // line endings included; any difference means the cut split a character or needed earlier
        // shift state.
        var rest = decoded.AsSpan();
        for (var i = lineIndex; i <= last; i++)
        {
            var line = _lines[i];
            // Columns past Text.Length index into the ending: Text "abc" with ending "\r\n" and
            // firstColumn 4 gives an empty body and the ending part "\n".
            var endInLine = i == last ? lastColumn : line.Text.Length + line.LineEnding.Length;
            if (endInLine < firstColumn) throw new InvalidDataException("源字节选区的字符边界无效。");
            var text = line.Text.AsSpan();
            var body = text.Slice(Math.Min(firstColumn, line.Text.Length), Math.Min(endInLine, line.Text.Length) - Math.Min(firstColumn, line.Text.Length));
            var ending = line.LineEnding.AsSpan();
            var endingPart = ending.Slice(Math.Max(0, firstColumn - line.Text.Length), Math.Max(0, endInLine - line.Text.Length) - Math.Max(0, firstColumn - line.Text.Length));
            if (!rest.StartsWith(body, StringComparison.Ordinal) || !rest.Slice(body.Length).StartsWith(endingPart, StringComparison.Ordinal))
                throw new InvalidDataException("源字节选区切开了编码字符或依赖前序移位状态。");
            rest = rest.Slice(body.Length + endingPart.Length);
            firstColumn = 0;
        }

        // Decoded characters left over after the last line also mean the decoder's state differed
        // from the cached decode.
        if (!rest.IsEmpty) throw new InvalidDataException("源字节选区依赖前序移位状态。");
        return decoded;
    }

    // 保留尾缀不能足以判别新编码的第一个 DBCS 字符时，从同一分段起点做一次顺序推进验证。
    // 这是区间读取的 O(n)；块级缓存会把多次范围读取的摊销复杂度降到 O(1)。
    private void CheckGbStart(MprEncodedRange range, int start)
    {
        var line = _lines[LineIndex(start)];
        // ASCII-only lines, and offsets inside the line ending, cannot split a double-byte
        // character.
        if (!line.HasNonAscii || start >= line.ContentEndByteOffset) return;
        var floor = Math.Max(line.ByteOffset, range.ByteOffset);
        // At most 32 bytes are scanned back, and never before the line start or the range start.
        var context = Math.Max(floor, start - 32);
        var tail = _bytes.AsSpan(context, start - context);
        var fourByte = range.Encoding.CodePage == 54936;
        int candidate;
        // In GBK a byte outside 129..254 always ends a character, so the position after the last
        // such byte is a boundary; if no byte qualifies, the result is context.
        if (!fourByte) candidate = context + tail.LastIndexOfAnyExceptInRange((byte)129, (byte)254) + 1;
        else
        {
            // For GB18030 the scan stops at the last byte below 0x30, or at the last byte that
            // ends three bytes below 129, and takes the position after it.
            var position = tail.Length - 1;
            while (position >= 0 && !(tail[position] < 0x30
                || (position >= 2 && tail[position] < 129 && tail[position - 1] < 129 && tail[position - 2] < 129))) position--;
            candidate = context + position + 1;
        }

        // When the tail gave no boundary and bytes lie before it, a checkpoint is used. Example:
        // floor 100 and start 2500 give block 2, so the walk starts near byte 2148.
        if (candidate == context && context > floor)
        {
            var block = (start - floor) / GbStride;
            candidate = block == 0 ? floor : GbCheckpoint(
                floor, Math.Min(line.ContentEndByteOffset, range.End), block, fourByte);
        }

        if (candidate != start && AdvanceGb(_bytes, candidate, start, fourByte) != start)
            throw new DecoderFallbackException("源字节选区切开了多字节字符。");
    }

    // 检查点只属于「同一优化分段及其左段」，混合边界读取不足三千字节时不会消耗这些内存。
    private int GbCheckpoint(int floor, int end, int block, bool fourByte)
    {
        // Both levels use LazyInitializer, so concurrent readers create _indexes and the
        // dictionary at most once each.
        var startsCache = LazyInitializer.EnsureInitialized(ref LazyInitializer.EnsureInitialized(ref _indexes, () => new LineIndexes()).GbStarts,
            () => new ConcurrentDictionary<int, byte[]>(1, 1));
        var starts = startsCache.GetOrAdd(floor, static (first, input) =>
        {
            // One entry per stride boundary below end: first 0 with end 3000 gives entries for
            // bytes 1024 and 2048.
            var result = new byte[(input.End - first - 1) / GbStride];
            var cursor = first;
            for (var b = 0; b < result.Length; b++)
            {
                var target = first + (b + 1) * GbStride;
                cursor = AdvanceGb(input.Bytes, cursor, target, input.FourByte);
                // Stores how far past the boundary the character ends, which is small enough to
                // fit in a byte.
                result[b] = (byte)(cursor - target);
            }

            return result;
        }, (Bytes: _bytes, End: end, FourByte: fourByte));
        return floor + block * GbStride + starts[block - 1];
    }

    /// <summary>
    /// From the known boundary cursor, returns the first character boundary at or after target,
    /// possibly past it by part of a character.
    /// </summary>
    private static int AdvanceGb(byte[] bytes, int cursor, int target, bool fourByte)
    {
        // An even run of bytes all within 129..254 pairs into whole two-byte characters in both GB
        // encodings, so runs of 32 bytes or more are skipped at once; a negative distance is
        // masked and then skipped.
        var prefix = unchecked(target - cursor) & ~1;
        if (prefix >= 32 && !bytes.AsSpan(cursor, prefix).ContainsAnyExceptInRange((byte)129, (byte)254))
            cursor += prefix;
        while (cursor < target)
        {
            var lead = bytes[cursor++];
            // A lead byte consumes one trail byte; in GB18030 a following digit 0x30..0x39 makes
            // it four bytes. Other bytes count as one.
            if (lead >= 129 && lead <= 254)
            {
                var after = cursor;
                int extra;
                if (!fourByte) extra = 1;
                else
                {
                    var third = bytes[cursor];
                    extra = third >= 48 && third <= 57 ? 3 : 1;
                }

                cursor = after + extra;
            }
        }

        return cursor;
    }

    /// <summary>
    /// Maps a byte offset in the line to a character column in the line text.
    /// </summary>
    private int VisibleColumn(MprSourceLine line, MprEncodedRange range, int offset)
    {
        // Ending bytes count one column each: text length 5, content end 12 and offset 13 give
        // column 6.
        if (offset >= line.ContentEndByteOffset) return line.Text.Length + offset - line.ContentEndByteOffset;
        if (offset - line.ByteOffset <= line.DirectAsciiLength) return offset - line.ByteOffset;
        // Decoding starts at the line start, or at the range's start when the range begins
        // mid-line; in that case its split segment supplies the starting column.
        var start = Math.Max(line.ByteOffset, range.ByteOffset);
        var segment = start == line.ByteOffset ? default : SegmentAt(line, start);
        var segmentColumn = start == line.ByteOffset ? 0 : segment.CharStart;
        if (offset == start) return segmentColumn;
        var count = MprSourceReader.MatchPrefix(range.Encoding, PositionContext(line, start), _bytes.AsSpan(start, offset - start), line.Text.AsSpan(segmentColumn));
        // A negative match count means the offset falls inside a character.
        if (count < 0) throw new InvalidDataException("源字节选区切开了编码字符。");
        return segmentColumn + count;
    }

    /// <summary>
    /// Finds the split segment that starts exactly at offset; the line must be in the split index,
    /// and any offset that is not a segment start throws.
    /// </summary>
    private LineSegment SegmentAt(MprSourceLine line, int offset)
    {
        // 每个分段带块起点后仍需适中的二叉定位；在 HZ 或 ISO-2022 这类编码中段读取时避免无账本的前缀搜索。
        var segments = _indexes!.Splits![line.Index];
        var low = 0;
        var high = segments.Length - 1;
        while (low <= high)
        {
            var middle = low + (high - low) / 2;
            var candidate = segments[middle];
            if (candidate.ByteOffset == offset) return candidate;
            if (candidate.ByteOffset < offset) low = middle + 1;
            else high = middle - 1;
        }

        throw new InvalidDataException("找不到源行内的编码区间。");
    }

    internal string SegmentText(MprSourceLine line, int offset)
    {
        var segment = SegmentAt(line, offset);
        return line.Text.Substring(segment.CharStart, segment.CharLength);
    }

    /// <summary>
    /// Returns the bytes that set decoder state for a line start; for any other offset the result
    /// is empty.
    /// </summary>
    private ReadOnlySpan<byte> PositionContext(MprSourceLine line, int start)
    {
        if (start != line.ByteOffset) return default;
        if (line.PositionContextOffset >= 0) return _bytes.AsSpan(line.PositionContextOffset, line.PositionContextLength);
        var rangeStart = _ranges[RangeIndex(_ranges, start)].ByteOffset;
        // With no recorded context, the whole range prefix before the line is used, e.g. range at
        // 1000 and line at 5000 give 4000 bytes.
        return _bytes.AsSpan(rangeStart, start - rangeStart);
    }

    internal ReadOnlySpan<byte> PieceContext(int offset) => PositionContext(_lines[LineIndex(offset)], offset);

    /// <summary>
    /// Byte length of `length` characters from offset; columns past the text count one byte per
    /// ending character.
    /// </summary>
    internal int PiecePrefixLength(int offset, int length)
    {
        var line = _lines[LineIndex(offset)];
        var range = _ranges[RangeIndex(_ranges, offset)];
        var end = VisibleColumn(line, range, offset) + length;
        var endOffset = end <= line.Text.Length ? GetByteOffset(line, end) : line.ContentEndByteOffset + end - line.Text.Length;
        return endOffset - offset;
    }

    // 索引仅覆盖切开的行；单编码行回退到现有的逐行状态机。
    private Dictionary<int, LineSegment[]>? IndexSplitLines()
    {
        Dictionary<int, LineSegment[]>? result = null;
        var rangeIndex = 0;
        foreach (var line in _lines)
        {
            while (_ranges[rangeIndex].End <= line.ByteOffset) rangeIndex++;
            // This range already covers the line, so the line has no split.
            if (_ranges[rangeIndex].End >= line.EndByteOffset) continue;
            var first = rangeIndex;
            while (_ranges[rangeIndex].End < line.EndByteOffset) rangeIndex++;
            var segments = new LineSegment[rangeIndex - first + 1];
            var chars = 0;
            var offset = line.ByteOffset;
            for (var i = first; i <= rangeIndex; i++)
            {
                var range = _ranges[i];
                // Segments stop at the content end, so line endings never belong to a segment.
                var end = Math.Min(range.End, line.ContentEndByteOffset);
                var safe = MprSourceReader.IsSafeStatelessAsciiCompatible(range.Encoding);
                // 从当前省略换行的偏移起解码；只有块起点无延续状态或区间完整覆盖时才可用批量计数。
                var count = end == line.ContentEndByteOffset ? line.Text.Length - chars
                    : offset == range.ByteOffset || safe ? range.Encoding.GetCharCount(_bytes, offset, end - offset)
                    : MprSourceReader.DecoderAt(range.Encoding, PositionContext(line, offset)).GetCharCount(_bytes.AsSpan(offset, end - offset), true);
                // Length of the leading ASCII run, or the whole count when every character is
                // ASCII; it is 0 for stateful encodings.
                var ascii = safe ? line.Text.AsSpan(chars, count).IndexOfAnyExceptInRange('\0', '\x7F') : 0;
                segments[i - first] = new(offset, end - offset, chars, count, range.Encoding, safe, ascii < 0 ? count : ascii);
                chars += count;
                offset = end;
            }

            (result ??= []).Add(line.Index, segments);
        }

        return result;
    }

    /// <summary>
    /// Converts a character column to a byte offset, using the fast paths first: column 0, the full
    /// length and the ASCII prefix.
    /// </summary>
    internal int GetByteOffset(MprSourceLine line, int characterOffset)
    {
        if (characterOffset < 0 || characterOffset > line.Text.Length) throw new ArgumentOutOfRangeException(nameof(characterOffset));
        if (characterOffset == 0) return line.ByteOffset;
        if (characterOffset == line.Text.Length) return line.ContentEndByteOffset;
        if (characterOffset <= line.DirectAsciiLength) return line.ByteOffset + characterOffset;
        var byteOffset = line.ByteOffset;
        var byteLength = line.ByteLength;
        var encoding = line.Encoding;
        var safe = line.IsStatelessAsciiCompatible;
        var text = line.Text.AsSpan();
        if (_indexes?.Splits is { } splits && splits.TryGetValue(line.Index, out var located))
        {
            var low = 0;
            var high = located.Length - 1;
            // Finds the first segment whose character end reaches the column, so a column on a
            // border belongs to the earlier segment: segments [0,4) and [4,9) with column 4 return
            // the first segment's byte end.
            while (low < high)
            {
                var middle = low + (high - low) / 2;
                if (located[middle].CharStart + located[middle].CharLength < characterOffset) low = middle + 1;
                else high = middle;
            }

            var segment = located[low];
            byteOffset = segment.ByteOffset;
            byteLength = segment.ByteLength;
            encoding = segment.Encoding;
            safe = segment.IsStatelessAsciiCompatible;
            text = text.Slice(segment.CharStart, segment.CharLength);
            characterOffset -= segment.CharStart;
            if (characterOffset == text.Length) return byteOffset + byteLength;
            if (characterOffset <= segment.AsciiPrefixLength) return byteOffset + characterOffset;
        }

        // 无状态编码的字节数和 GetString/GetBytes 同步；只缓存行内首个状态依赖的换行而不扫描全文。
        if (safe) return byteOffset + (line.HasNonAscii ? encoding.GetByteCount(text[..characterOffset]) : characterOffset);
        var context = PositionContext(line, byteOffset);
        // Without recorded context, a range prefix plus the leading bytes that stay unshifted
        // ASCII means characters map one to one onto bytes.
        if (line.PositionContextOffset < 0 && characterOffset <= byteLength
            && MprSourceReader.IsUnshiftedAscii(encoding, _bytes.AsSpan(byteOffset - context.Length, context.Length + characterOffset)))
            return byteOffset + characterOffset;
        return byteOffset + MprSourceReader.OriginalByteOffset(encoding, context, _bytes.AsSpan(byteOffset, byteLength), text, characterOffset);
    }

    /// <summary>
    /// Builds a span from after the '=' to the line's content end, plus a span and text for the
    /// value columns. A value end before its start gives an empty value.
    /// </summary>
    internal void ResolveSingleLineValue(MprSourceLine line, int equalsIndex, int valueStartChar, int valueEndChar,
        string raw, out MprSourceSpan rawSpan, out MprSourceSpan valueSpan, out string valueText)
    {
        var rawStart = equalsIndex + 1;
        valueEndChar = Math.Max(valueEndChar, valueStartChar);
        int rawOffset, valueOffset, endOffset;
        // 多字节无状态编码中批量计数仍然是线性的；不为 ASCII 文件增加升级映射。
        if (!line.IsStatelessAsciiCompatible || _indexes?.Splits?.ContainsKey(line.Index) == true)
        {
            rawOffset = GetByteOffset(line, rawStart);
            valueOffset = valueStartChar == rawStart ? rawOffset : GetByteOffset(line, valueStartChar);
            endOffset = valueEndChar == valueStartChar ? valueOffset : GetByteOffset(line, valueEndChar);
        }
        else if (line.HasNonAscii)
        {
            var text = line.Text.AsSpan();
            rawOffset = line.ByteOffset + line.Encoding.GetByteCount(text[..rawStart]);
            valueOffset = rawOffset + line.Encoding.GetByteCount(text[rawStart..valueStartChar]);
            endOffset = valueOffset + line.Encoding.GetByteCount(text[valueStartChar..valueEndChar]);
        }
        else
        {
            rawOffset = line.ByteOffset + rawStart;
            valueOffset = line.ByteOffset + valueStartChar;
            endOffset = line.ByteOffset + valueEndChar;
        }

        rawSpan = new(rawOffset, line.ContentEndByteOffset - rawOffset, line.Number, line.Number);
        valueSpan = new(valueOffset, endOffset - valueOffset, line.Number, line.Number);
        // The raw string is reused when the value covers everything from after the '=' to the end
        // of the text.
        valueText = valueStartChar == rawStart && valueEndChar == line.Text.Length ? raw : line.Text[valueStartChar..valueEndChar];
    }

    /// <summary>
    /// Returns the first line whose end lies past offset, or LineCount when none does: line ends 10
    /// and 25 with offset 10 give index 1.
    /// </summary>
    private int LineIndex(int offset)
    {
        var low = 0;
        var high = _lines.Length;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (_lines[middle].EndByteOffset <= offset) low = middle + 1;
            else high = middle;
        }

        return low;
    }

    /// <summary>
    /// Same search over ranges; the result equals ranges.Length past the last range.
    /// </summary>
    private static int RangeIndex(MprEncodedRange[] ranges, int offset)
    {
        var low = 0;
        var high = ranges.Length;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (ranges[middle].End <= offset) low = middle + 1;
            else high = middle;
        }

        return low;
    }

    private void Validate(MprSourceSpan span)
    {
        if (span.EndByteOffset > _bytes.Length) throw new ArgumentOutOfRangeException(nameof(span));
    }

    // 二叉定位和块检查点共用一个对象；300 MiB 中段随机读取时不能触发同等规模的线性预热。
    private sealed class LineIndexes
    {
        internal Dictionary<int, LineSegment[]>? Splits { get; init; }
        internal ConcurrentDictionary<int, byte[]>? GbStarts;
    }

    /// <summary>
    /// One encoding run inside a split line; CharStart and CharLength index the line text, and
    /// AsciiPrefixLength is 0 for stateful encodings.
    /// </summary>
    private readonly record struct LineSegment(int ByteOffset, int ByteLength, int CharStart, int CharLength,
        System.Text.Encoding Encoding, bool IsStatelessAsciiCompatible, int AsciiPrefixLength);
}
