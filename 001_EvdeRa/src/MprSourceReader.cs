/*
 * Decodes the raw bytes of a source file into lines while keeping every original byte, and records
 * which encoding covers each byte range. Read picks the path: a requested encoding, a UTF-8 BOM,
 * all-ASCII input, whole-file UTF-8, or per-line guessing when lines mix encodings. Restore
 * rebuilds the same text from a recorded MprSourceDecoding, after checking the SHA-256
 * fingerprint, that the runs cover the content, and that adjacent runs decode on their own.
 * DecodeRanges walks physical lines and ranges together and keeps a Decoder across lines for
 * stateful code pages; for each line it stores a context offset so that OriginalByteOffset,
 * DecodesAt and MatchPrefix can later replay decoder state and map a text column back to a byte
 * offset. Encodings built here use exception fallbacks, so bytes that cannot be decoded raise
 * DecoderFallbackException instead of turning into replacement characters.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EvdeRa;

internal static class MprSourceReader
{
    /// <summary>
    /// Emits no BOM and throws on invalid byte sequences, so IsValid checks and strict decoding
    /// agree.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// GB18030, Windows-1252 and Latin-1 are cloned with exception fallbacks in the static
    /// constructor. GB18030 is the default label for ASCII-only lines, and the other two are the
    /// fallbacks used when guessing per line.
    /// </summary>
    private static readonly Encoding Gb18030;
    private static readonly Encoding Windows1252;
    private static readonly Encoding Latin1;
    /// <summary>
    /// Upper bound on the size of a rented char buffer in Replay, LocateColumn and DecodeChunk, so
    /// that very long inputs are processed in pieces instead of in one huge array.
    /// </summary>
    private const int ReplayBufferLength = 32 * 1024;

    static MprSourceReader()
    {
        // Code-page encodings such as GB18030 and 1252 are not built into .NET, so GetEncoding
        // fails for them until this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Gb18030 = CreateStrict(Encoding.GetEncoding("GB18030"));
        Windows1252 = CreateStrict(Encoding.GetEncoding(1252));
        Latin1 = CreateStrict(Encoding.Latin1);
    }

    /// <summary>
    /// Order of detection: the requested encoding wins; otherwise UTF-16/32 BOMs are rejected, then
    /// a UTF-8 BOM, all-ASCII bytes, whole-file UTF-8 and finally per-line guessing are tried in
    /// turn. For example, bytes EF BB BF 41 give one UTF-8 range that starts at offset 3.
    /// </summary>
    public static MprSourceText Read(string actualPath, string sourceIdentity, byte[] bytes, Encoding? requestedEncoding)
    {
        if (requestedEncoding is not null)
        {
            // The caller's instance is cloned, not changed, so the strict fallbacks do not leak
            // back to it.
            var encoding = CreateStrict(requestedEncoding);
            RejectUnsupportedUnicodeEncoding(encoding);
            // The preamble is stripped only when the bytes really start with it; otherwise the
            // content starts at offset 0 and any look-alike bytes stay in the text.
            var requestedPreamble = GetPreambleLength(bytes, encoding);
            return CreateUniform(actualPath, sourceIdentity, bytes, requestedPreamble, encoding);
        }

        RejectUnsupportedUnicodePreamble(bytes);
        var preamble = Encoding.UTF8.GetPreamble();
        if (bytes.AsSpan().StartsWith(preamble))
            return CreateUniform(actualPath, sourceIdentity, bytes, preamble.Length, Utf8);

        // Every byte is at most 0x7F, so each line decodes the same under any ASCII-compatible
        // page. knownAllAscii lets SplitLines skip scanning each line again.
        if (!bytes.AsSpan().ContainsAnyExceptInRange((byte)0, (byte)0x7F))
            return CreateUniform(actualPath, sourceIdentity, bytes, 0, Gb18030, knownAllAscii: true);
        if (System.Text.Unicode.Utf8.IsValid(bytes))
            return CreateUniform(actualPath, sourceIdentity, bytes, 0, Utf8);
        // The file has non-ASCII bytes and is not valid UTF-8 as a whole, so each line gets its
        // own guessed encoding.
        return CreateMixed(actualPath, sourceIdentity, bytes);
    }

    private static MprSourceText CreateUniform(string actualPath, string sourceIdentity, byte[] bytes,
        int contentOffset, Encoding encoding, bool knownAllAscii = false)
    {
        // An empty file, or one holding only a preamble, gets no runs at all. Otherwise a single
        // run covers everything after the preamble.
        var runs = contentOffset == bytes.Length
            ? []
            : new[] { new MprEncodedRange(contentOffset, bytes.Length - contentOffset, encoding) };
        // For stateless standard encodings each line can be decoded alone. Other encodings go
        // through DecodeRanges, which carries the decoder state from line to line.
        if (IsSafeStatelessAsciiCompatible(encoding))
        {
            var lines = SplitLines(bytes, contentOffset, encoding, knownAllAscii);
            return new MprSourceText(actualPath, sourceIdentity, bytes, encoding, contentOffset > 0, lines, runs,
                Array.Empty<MprDiagnostic>(), false, null);
        }
        var decoded = DecodeRanges(bytes, contentOffset, runs, false, default, out var splitLineEncoding);
        return new MprSourceText(actualPath, sourceIdentity, bytes, encoding, contentOffset > 0, decoded, runs,
            Array.Empty<MprDiagnostic>(), splitLineEncoding, null);
    }

    /// <summary>
    /// For each maximal group of consecutive ranges that share a code page not treated as
    /// stateless, the group is decoded as one block. Each range must also decode alone, re-encode
    /// to exactly its own bytes, and produce the next slice of the block text, so no range boundary
    /// cuts a character or a shift sequence. Example: when one range ends partway through a
    /// two-byte character, decoding that range alone throws, and the error is rethrown as
    /// InvalidDataException.
    /// </summary>
    private static void ValidateRuns(byte[] bytes, MprEncodedRange[] ranges)
    {
        for (var first = 0; first < ranges.Length; first++)
        {
            var codePage = ranges[first].Encoding.CodePage;
            if (IsStatelessCodePage(codePage))
                continue;
            var last = first;
            while (last + 1 < ranges.Length && ranges[last + 1].Encoding.CodePage == codePage)
                last++;
            // A lone range on a listed stateful page has no same-page neighbour to check against,
            // so it is skipped.
            if (first == last && IsStatefulCodePage(codePage))
                continue;
            var group = ranges.AsSpan(first, last - first + 1);
            var encoding = ranges[first].Encoding;
            // This decode of the whole group sits outside the try below, so a failure here
            // propagates as DecoderFallbackException.
            var whole = encoding.GetString(bytes.AsSpan(ranges[first].ByteOffset,
                ranges[last].End - ranges[first].ByteOffset));
            var consumed = 0;
            foreach (var range in group)
            {
                var fragment = bytes.AsSpan(range.ByteOffset, range.ByteLength);
                string text;
                // A single-range group reuses the block text instead of decoding the same bytes a
                // second time.
                try { text = first == last ? whole : encoding.GetString(fragment); }
                catch (DecoderFallbackException exception)
                { throw new InvalidDataException("相邻同编码区间必须分别包含完整的编码字符。", exception); }
                if (!fragment.SequenceEqual(encoding.GetBytes(text)))
                    throw new InvalidDataException("编码区间不能独立还原原始字节。");
                if (!whole.AsSpan(consumed).StartsWith(text, StringComparison.Ordinal))
                    throw new InvalidDataException("相邻同编码区间的文本与连续解码不一致。");
                consumed += text.Length;
            }
            if (consumed != whole.Length)
                throw new InvalidDataException("解码区间切开了移位序列。");
            // Jumps to the end of the group, and the loop increment moves to the next group.
            first = last;
        }
    }

    private static MprSourceText CreateMixed(string actualPath, string sourceIdentity, byte[] bytes)
    {
        // With no uniform encoding, SplitLines guesses a page for each non-ASCII line and labels
        // ASCII lines GB18030.
        var lines = SplitLines(bytes, 0, uniformEncoding: null);
        // Adds up the non-ASCII line bytes per code page so the page that covers most content
        // becomes the fallback.
        var totals = new List<(Encoding Encoding, int Bytes)>(4);
        foreach (var line in lines)
            if (line.HasNonAscii)
            {
                var existing = 0;
                while (existing < totals.Count && totals[existing].Encoding.CodePage != line.Encoding.CodePage)
                    existing++;
                if (existing == totals.Count) totals.Add((line.Encoding, line.ByteLength));
                else totals[existing] = (totals[existing].Encoding, totals[existing].Bytes + line.ByteLength);
            }

        var fallback = Gb18030;
        var best = 0;
        // The comparison is strict, so a tie keeps the page seen first. If no line were non-ASCII,
        // GB18030 would remain.
        foreach (var (encoding, totalBytes) in totals)
            if (totalBytes > best)
            {
                fallback = encoding;
                best = totalBytes;
            }

        var ranges = new List<MprEncodedRange>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // ASCII lines are relabelled to the fallback so AddRange merges them with neighbouring
            // lines of that page. Example: a UTF-8 line, an ASCII line, then a 1252 line, with
            // UTF-8 holding the most bytes, give two runs instead of three.
            if (!line.HasNonAscii && fallback.CodePage != Gb18030.CodePage)
                lines[index] = line = line with { Encoding = fallback };
            AddRange(ranges, new MprEncodedRange(line.ByteOffset, line.TotalByteLength, line.Encoding));
        }

        // Passing inferred=true makes the inferred-encoding warning appear on every mixed result.
        return new MprSourceText(actualPath, sourceIdentity, bytes, fallback, false, lines, ranges.ToArray(),
            DecodingDiagnostics(true, ranges), false, null);
    }

    /// <summary>
    /// Code pages handled as stateless: lines on these pages are decoded chunk by chunk with no
    /// decoder carried over, and same-page ranges may be merged.
    /// </summary>
    private static bool IsStatelessCodePage(int codePage) => codePage is 936 or 1252 or 20127 or 28591 or 54936 or 65001;

    /// <summary>
    /// Pages for which ValidateRuns skips lone ranges and DirectAsciiLength computes a plain-ASCII
    /// prefix.
    /// </summary>
    private static bool IsStatefulCodePage(int codePage) => codePage is 50220 or 50221 or 50222 or 50225
        or (>= 57002 and <= 57011) or 52936;

    /// <summary>
    /// Both tests must pass, so a custom Encoding subclass that reports a stateless code page
    /// number still takes the stateful decoding path.
    /// </summary>
    internal static bool IsSafeStatelessAsciiCompatible(Encoding encoding)
        => IsStatelessCodePage(encoding.CodePage) && IsStandardEncoding(encoding);

    /// <summary>
    /// Standard means the encoding type comes either from the core library assembly or from the
    /// code-pages provider assembly.
    /// </summary>
    internal static bool IsStandardEncoding(Encoding encoding)
        => encoding.GetType().Assembly == typeof(Encoding).Assembly || encoding.GetType().Assembly == typeof(CodePagesEncodingProvider).Assembly;

    /// <summary>
    /// Callers add ranges in byte order with no gaps, so extending the previous length is enough to
    /// merge two ranges of the same page.
    /// </summary>
    private static void AddRange(List<MprEncodedRange> ranges, MprEncodedRange range)
    {
        if (ranges.Count > 0)
        {
            var previous = ranges[^1];
            if (previous.Encoding.CodePage == range.Encoding.CodePage)
            {
                ranges[^1] = previous with { ByteLength = previous.ByteLength + range.ByteLength };
                return;
            }
        }
        ranges.Add(range);
    }

    private static IReadOnlyList<MprDiagnostic> DecodingDiagnostics(bool inferred, List<MprEncodedRange> ranges)
    {
        // An explicit single-encoding source produces no diagnostics. With two or more ranges, the
        // mixed-encoding check below still runs.
        if (!inferred && ranges.Count < 2) return Array.Empty<MprDiagnostic>();
        var diagnostics = new List<MprDiagnostic>();
        if (inferred) diagnostics.Add(new MprDiagnostic("MPR_SOURCE_ENCODING_INFERRED", MprDiagnosticSeverity.Warning,
            MprDiagnosticStage.Source,
            "无编码声明的非 UTF-8 内容按行推测编码；字节保留，文本如有歧义应显式指定 Encoding。",
            null, null, null, null, null));
        // Ranges that share one code page, for example several runs of the same page, do not count
        // as mixed.
        if (ranges.Count > 1 && ranges.Any(range => range.Encoding.CodePage != ranges[0].Encoding.CodePage))
        {
            // Each page is named once, in the order of its first range.
            var names = ranges.DistinctBy(range => range.Encoding.CodePage).Select(range => range.Encoding.WebName);
            diagnostics.Add(new MprDiagnostic("MPR_SOURCE_MIXED_ENCODING", MprDiagnosticSeverity.Warning,
                MprDiagnosticStage.Source,
                "文件包含混合编码行：" + string.Join(", ", names) + "；原始字节保持不变。",
                null, null, null, null, null));
        }
        // Latin-1 shows up only when per-line guessing could decode neither GB18030 nor 1252, so
        // this warning applies only to inferred decodings.
        if (inferred && ranges.Any(range => range.Encoding.CodePage == Latin1.CodePage))
            diagnostics.Add(new MprDiagnostic("MPR_SOURCE_LATIN1_FALLBACK", MprDiagnosticSeverity.Warning,
                MprDiagnosticStage.Source,
                "部分行只能使用 Latin-1 单字节映射保真读取。",
                null, null, null, null, null));
        return diagnostics;
    }

    /// <summary>
    /// Line lengths exclude the ending bytes, and the cursor then skips the ending. A trailing line
    /// ending produces no extra empty line, and empty input gives an empty list.
    /// </summary>
    private static List<MprSourceLine> SplitLines(byte[] bytes, int contentOffset, Encoding? uniformEncoding, bool knownAllAscii = false)
    {
        var lines = new List<MprSourceLine>();
        var cursor = contentOffset;
        while (cursor < bytes.Length)
        {
            var rest = bytes.AsSpan(cursor);
            var length = GetLineLength(rest, out var ending);
            var lineBytes = rest[..length];
            var hasNonAscii = !knownAllAscii && HasNonAscii(lineBytes);
            var encoding = uniformEncoding ?? Gb18030;
            string text;
            // A line with no byte above 0x7F is decoded as ASCII whatever its label, which gives
            // the same text on any ASCII-compatible page.
            if (!hasNonAscii)
                text = Encoding.ASCII.GetString(lineBytes);
            else if (uniformEncoding is null)
                encoding = DetectLineEncoding(lineBytes, out text);
            else
                text = encoding.GetString(lineBytes);
            lines.Add(new MprSourceLine(lines.Count, cursor, length, text, ending, encoding, hasNonAscii, true));
            cursor += length + ending.Length;
        }
        return lines;
    }

    /// <summary>
    /// The first CR or LF ends the line, and a CR directly followed by LF counts as one "\r\n"
    /// ending. Example: "G1\r\nX" returns 2 with "\r\n", "G1\r\rX" returns 2 with "\r", and a span
    /// with neither returns its full length with an empty ending.
    /// </summary>
    private static int GetLineLength(ReadOnlySpan<byte> bytes, out string ending)
    {
        var index = bytes.IndexOfAny((byte)'\r', (byte)'\n');
        if (index < 0) { ending = ""; return bytes.Length; }
        ending = bytes[index] == (byte)'\n' ? "\n"
            : index + 1 < bytes.Length && bytes[index + 1] == (byte)'\n' ? "\r\n" : "\r";
        return index;
    }

    private static bool HasNonAscii(ReadOnlySpan<byte> bytes)
        => bytes.ContainsAnyExceptInRange((byte)0, (byte)0x7F);

    /// <summary>
    /// UTF-8 is tried first. GB18030 is then chosen over Windows-1252 when only GB18030 decodes or
    /// when its text scores at least as high, so a tie goes to GB18030. Latin-1 maps every byte and
    /// is the last resort when neither decodes.
    /// </summary>
    private static Encoding DetectLineEncoding(ReadOnlySpan<byte> bytes, out string text)
    {
        if (System.Text.Unicode.Utf8.IsValid(bytes))
        {
            text = Utf8.GetString(bytes);
            return Utf8;
        }

        var canGb = CanDecode(Gb18030, bytes, out var gb);
        var canWindows = CanDecode(Windows1252, bytes, out var windows);
        if (canGb && (!canWindows || ScoreDecodedText(gb!) >= ScoreDecodedText(windows!)))
        {
            text = gb!;
            return Gb18030;
        }

        text = windows ?? Latin1.GetString(bytes);
        return canWindows ? Windows1252 : Latin1;
    }

    /// <summary>
    /// CJK characters score 4, Latin letters and digits 2, suspicious characters -4. A run of two
    /// or more CJK characters earns 6 when it ends, a single CJK character followed by a Latin one
    /// costs 5, and each switch between Latin and CJK, with neutrals skipped, costs 3. Example: two
    /// CJK characters then 'X' give 4+4+2+6-3 = 13.
    /// </summary>
    private static int ScoreDecodedText(string text)
    {
        var score = 0;
        var last = Script.Neutral;
        var cjkRun = 0;
        foreach (var character in text)
        {
            var script = Classify(character);
            score += script switch
            {
                Script.Cjk => 4,
                Script.Latin => 2,
                Script.Suspicious => -4,
                _ => 0,
            };

            if (script == Script.Cjk) cjkRun++;
            else
            {
                score += cjkRun >= 2 ? 6 : cjkRun == 1 && script == Script.Latin ? -5 : 0;
                cjkRun = 0;
            }
            if (last is Script.Latin or Script.Cjk && script is Script.Latin or Script.Cjk && last != script)
                score -= 3;
            // Neutral characters do not reset the last script, so "A 中" still counts as a switch.
            if (script != Script.Neutral)
                last = script;
        }
        // Adds the run bonus for a CJK run that reaches the end of the text.
        return score + (cjkRun >= 2 ? 6 : 0);
    }

    private static Script Classify(char character)
    {
        // This block covers CJK Extension A and the basic unified ideographs.
        if (character is >= '\u3400' and <= '\u9FFF')
            return Script.Cjk;
        if (char.IsLetterOrDigit(character))
            return Script.Latin;

        var category = char.GetUnicodeCategory(character);
        // Characters above 0x7F that are neither letters, digits nor space separators, such as
        // stray symbols from a wrong single-byte decode, lower the score.
        if (character >= 0x80 && category is not UnicodeCategory.SpaceSeparator)
            return character is 'Ä' or 'Ö' or 'Ü' or 'ß' or 'ä' or 'ö' or 'ü' ? Script.Latin : Script.Suspicious;
        // Control characters other than tab, LF and CR count against a decoding.
        if (char.IsControl(character) && character is not ('\t' or '\n' or '\r'))
            return Script.Suspicious;
        return Script.Neutral;
    }

    /// <summary>
    /// This works only because the encodings here use exception fallbacks; with replacement
    /// fallbacks every decode would succeed.
    /// </summary>
    private static bool CanDecode(Encoding encoding, ReadOnlySpan<byte> bytes, out string? text)
    {
        try
        {
            text = encoding.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            text = null;
            return false;
        }
    }

    private static Encoding CreateStrict(Encoding encoding)
    {
        // Shared Encoding instances are read-only and throw if their fallbacks are set, so a
        // writable clone is changed instead.
        var copy = (Encoding)encoding.Clone();
        copy.EncoderFallback = EncoderFallback.ExceptionFallback;
        copy.DecoderFallback = DecoderFallback.ExceptionFallback;
        return copy;
    }

    private static int GetPreambleLength(byte[] bytes, Encoding encoding)
    {
        // For code page 65001 the standard UTF-8 BOM is checked even when the requested instance
        // was built to emit no preamble.
        var preamble = encoding.CodePage == 65001 ? Encoding.UTF8.GetPreamble() : encoding.GetPreamble();
        return preamble.Length > 0 && bytes.AsSpan().StartsWith(preamble) ? preamble.Length : 0;
    }

    /// <summary>
    /// The code page must come back unchanged from a standard encoding type, and the probe string
    /// of letters, digits, CR, LF and ASCII punctuation must encode to the same bytes, so line
    /// splitting on raw bytes matches the decoded text.
    /// </summary>
    internal static Encoding StrictEncoding(int codePage)
    {
        var encoding = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        if (encoding.CodePage != codePage || !IsStandardEncoding(encoding))
            throw new InvalidDataException("解码凭据需要可由标准码页还原的编码。");
        if (!encoding.GetBytes("AZ09\r\n\"[]<>!").AsSpan().SequenceEqual("AZ09\r\n\"[]<>!"u8))
            throw new InvalidDataException("源编码必须兼容 ASCII 标点和换行字节。");
        return encoding;
    }

    internal static MprSourceText Restore(string path, string identity, byte[] bytes,
        MprSourceDecoding decoding, string? contentFingerprint = null, bool verifyRoundtrip = true,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(decoding);
        // A missing fingerprint is computed as uppercase hex SHA-256 of all the bytes. The
        // comparison is ordinal, so a lowercase recorded fingerprint does not match.
        contentFingerprint ??= Convert.ToHexString(SHA256.HashData(bytes));
        if (contentFingerprint != decoding.ContentFingerprint)
            throw new InvalidDataException("源字节与解码凭据摘要不一致。");
        var primary = StrictEncoding(decoding.PrimaryCodePage);
        // A BOM counts as the 3-byte UTF-8 preamble whatever the primary code page is.
        var cursor = decoding.HasBom ? 3 : 0;
        if (decoding.HasBom && !bytes.AsSpan().StartsWith(Encoding.UTF8.GetPreamble()))
            throw new InvalidDataException("源 BOM 与解码凭据不一致。");
        var regions = (decoding.Runs ?? throw new InvalidDataException("缺少编码区间。")).ToArray();
        // Runs must be non-null, non-empty and no more numerous than the bytes, and their lengths,
        // summed as long so they cannot overflow, must equal the content length. Example: 10 bytes
        // with a BOM and runs of 4 and 3 give ranges at offsets 3 and 7.
        if (regions.Length > bytes.Length || regions.Any(static run => run is null || run.ByteLength <= 0) ||
            regions.Sum(static run => (long)run.ByteLength) != bytes.Length - cursor)
            throw new InvalidDataException("编码区间没有完整覆盖源内容。");
        var ranges = new MprEncodedRange[regions.Length];
        for (var index = 0; index < regions.Length; index++)
        {
            var region = regions[index];
            // Runs on the primary page share its instance; every other page is looked up and
            // checked separately.
            var encoding = region.CodePage == primary.CodePage ? primary : StrictEncoding(region.CodePage);
            ranges[index] = new MprEncodedRange(cursor, region.ByteLength, encoding);
            cursor += region.ByteLength;
        }
        // Checked before decoding, so a boundary that splits a character fails with a range error
        // instead of a decode error.
        ValidateRuns(bytes, ranges);
        var lines = DecodeRanges(bytes, decoding.HasBom ? 3 : 0, ranges, verifyRoundtrip, token, out var splitLineEncoding);
        // Adjacent stateless ranges of the same page are merged for the result, while stateful
        // ranges are kept exactly as recorded.
        var exposed = new List<MprEncodedRange>(regions.Length);
        foreach (var range in ranges)
            if (IsStatelessCodePage(range.Encoding.CodePage)) AddRange(exposed, range);
            else exposed.Add(range);
        return new MprSourceText(path, identity, bytes, primary, decoding.HasBom, lines, exposed.ToArray(),
            DecodingDiagnostics(decoding.EncodingInferred, exposed), splitLineEncoding, contentFingerprint);
    }

    /// <summary>
    /// Decodes line by line across the ranges. One physical line can span several ranges and is
    /// then decoded in chunks. Stateless standard ranges are decoded chunk by chunk with an
    /// optional round-trip check. Other ranges share one Decoder that lives until the range ends.
    /// For lines that are not stateless, the method records the context bytes from which a decoder
    /// reproduces the line's starting state.
    /// </summary>
    private static List<MprSourceLine> DecodeRanges(byte[] bytes, int cursor, MprEncodedRange[] originalRanges,
        bool verifyRoundtrip, CancellationToken token, out bool hasSubLineEncodingSplits)
    {
        var lines = new List<MprSourceLine>();
        var rangeIndex = 0;
        // The flags start from the first range and are recomputed at each range boundary.
        var safeStateless = originalRanges.Length > 0 && IsSafeStatelessAsciiCompatible(originalRanges[0].Encoding);
        var vanillaDecodeWindow = !safeStateless && originalRanges.Length > 0 &&
            IsStandardEncoding(originalRanges[0].Encoding);
        hasSubLineEncodingSplits = false;
        Decoder? activeDecoder = null;
        EscapeTail? activeTail = null;
        (int Offset, byte Length) continuationContext = (-1, 0);
        // Stack scratch buffers shared by the helpers. Larger needs are met with pooled arrays.
        Span<char> visible = stackalloc char[256];
        Span<byte> encodedPrefix = stackalloc byte[256];
        while (cursor < bytes.Length)
        {
            token.ThrowIfCancellationRequested();
            var lineOffset = cursor;
            var length = GetLineLength(bytes.AsSpan(lineOffset), out var ending);
            var lineEnd = lineOffset + length;
            var physicalEnd = lineEnd + ending.Length;
            // A line is labelled with the encoding of the range it starts in, even when later
            // chunks use other ranges.
            var encoding = originalRanges[rangeIndex].Encoding;
            var safeLine = safeStateless;
            var windowLine = vanillaDecodeWindow;
            // Context matching only looks at the part of the line that lies inside its first
            // range.
            var decodeFrom = Math.Min(lineEnd, originalRanges[rangeIndex].End);
            var visibleTextForContext = string.Empty;
            var lineOriginalOffset = originalRanges[rangeIndex].ByteOffset;
            var lineHasNonAscii = HasNonAscii(bytes.AsSpan(lineOffset, length));
            var decodedLine = "";
            StringBuilder? decodedLineBuilder = null;
            while (cursor < physicalEnd)
            {
                var rangeEnd = originalRanges[rangeIndex].End;
                var decodeTo = Math.Min(physicalEnd, rangeEnd);
                // Counts how many line-ending bytes fall in this chunk. Example: the line "AB\r\n"
                // at offset 0 with a range ending at 3 gives chunks 0..3 and 3..4, each holding
                // one ending byte.
                var decodeLineBytes = Math.Max(0, decodeTo - Math.Max(lineEnd, cursor));
                var input = bytes.AsSpan(cursor, decodeTo - cursor);
                string decodedChunk;
                try
                {
                    if (safeStateless)
                        decodedChunk = DecodeStatelessChunk(input, decodeLineBytes, originalRanges[rangeIndex].Encoding, lineHasNonAscii, verifyRoundtrip, visible, encodedPrefix);
                    else
                    {
                        activeDecoder ??= originalRanges[rangeIndex].Encoding.GetDecoder();
                        // Lookahead is needed while earlier lookahead is still pending, or when a
                        // standard listed page's chunk stops before its range ends and byte 27 is
                        // among its last three bytes, so the decoder may have to see following
                        // bytes before it emits the line end.
                        var escapeTail = activeTail is { Ahead: > 0 } ||
                            vanillaDecodeWindow && decodeTo < rangeEnd &&
                            originalRanges[rangeIndex].Encoding.CodePage is (>= 50220 and <= 50222) or 50225 &&
                            input[^Math.Min(3, input.Length)..].Contains((byte)27);
                        decodedChunk = DecodeChunk(bytes.AsMemory(cursor, input.Length), decodeLineBytes, originalRanges[rangeIndex].Encoding, activeDecoder,
                            decodeTo == rangeEnd, visible, escapeTail ? (activeTail ??= new EscapeTail()) : null,
                            escapeTail ? bytes.AsMemory(decodeTo, rangeEnd - decodeTo) : default);
                    }
                }
                catch (DecoderFallbackException exception)
                    when (decodeTo < physicalEnd && DecodesAcrossBoundary(bytes, originalRanges, rangeIndex, cursor, physicalEnd))
                { throw new InvalidDataException("相邻同编码区间必须分别包含完整的编码字符。", exception); }
                // Only the first chunk is kept for context matching, matching the clipped byte
                // span used below.
                if (cursor == lineOffset)
                    visibleTextForContext = decodedChunk;
                // A StringBuilder is created only when a line spans more than one non-empty chunk.
                if (decodedLine.Length == 0)
                    decodedLine = decodedChunk;
                else if (decodedChunk.Length > 0)
                    (decodedLineBuilder ??= new StringBuilder(decodedLine)).Append(decodedChunk);
                cursor = decodeTo;
                // At a range boundary the decoder is dropped, so state never carries into a new
                // range. A boundary inside a line is flagged unless it joins two stateless ranges
                // of the same page.
                if (cursor == rangeEnd)
                {
                    rangeIndex++;
                    if (rangeIndex < originalRanges.Length)
                    {
                        var nextEncoding = originalRanges[rangeIndex].Encoding;
                        hasSubLineEncodingSplits |= cursor < physicalEnd &&
                            (!safeStateless || originalRanges[rangeIndex - 1].Encoding.CodePage != nextEncoding.CodePage);
                        activeDecoder = null;
                        safeStateless = IsSafeStatelessAsciiCompatible(nextEncoding);
                        vanillaDecodeWindow = !safeStateless && IsStandardEncoding(nextEncoding);
                    }
                }
            }
            decodedLine = decodedLineBuilder?.ToString() ?? decodedLine;

            if (decodedLine.Length == 0 && ending == "\n" && lines.Count > 0 && lines[^1].LineEnding == "\r")
                throw new InvalidDataException("源编码改变了物理换行。");

            int directLength = 0, continuationOffset = -1;
            byte continuationLength = 0;
            // The context is the line itself with length 0 (a fresh decoder) when the line starts
            // its range, when plain ASCII covers its bytes, or when a fresh decode reproduces the
            // text. Otherwise standard encodings search the earlier bytes of the range for a short
            // priming sequence.
            if (!safeLine)
            {
                var bounded = bytes.AsSpan(lineOffset, decodeFrom - lineOffset);
                if (windowLine)
                    directLength = DirectAsciiLength(bounded, visibleTextForContext.AsSpan(), encoding.CodePage);
                if (lineOffset == lineOriginalOffset || (windowLine && directLength == bounded.Length) ||
                    MatchesLine(encoding, default, bounded, visibleTextForContext, visible))
                    continuationOffset = lineOffset;
                else if (windowLine)
                {
                    // The cached context is reused while it still lies in the current range and
                    // still makes this line decode correctly; its offset starts at -1, which
                    // forces the first search.
                    if (continuationContext.Offset < lineOriginalOffset ||
                        !MatchesLine(encoding, bytes.AsSpan(continuationContext.Offset, continuationContext.Length), bounded,
                        visibleTextForContext, visible))
                        continuationContext = FindLineContext(encoding,
                            bytes.AsSpan(lineOriginalOffset, lineOffset - lineOriginalOffset), lineOriginalOffset,
                            bounded, visibleTextForContext, visible);
                    (continuationOffset, continuationLength) = continuationContext;
                }
            }
            lines.Add(new MprSourceLine(lines.Count, lineOffset, length, decodedLine, ending,
                    encoding, lineHasNonAscii, safeLine)
            { DirectAsciiLength = directLength, PositionContextOffset = continuationOffset, PositionContextLength = continuationLength });
        }
        return lines;
    }

    /// <summary>
    /// Encodes the line's first non-ASCII scalar with a fresh encoder and tries each sub-slice that
    /// leaves out the last byte, shortest first and leftmost first. A slice that primes the decoder
    /// to reproduce the line and also occurs earlier in the range gives the absolute offset of its
    /// last occurrence. Example: a 5-byte encoding tries lengths 1 to 4; at length 2 the slices are
    /// [0,2), [1,3) and [2,4).
    /// </summary>
    private static (int Offset, byte Length) FindLineContext(Encoding encoding, ReadOnlySpan<byte> previous, int rangeStart,
        ReadOnlySpan<byte> content, string text, Span<char> buffer)
    {
        var firstNonAscii = text.AsSpan().IndexOfAnyExceptInRange('\0', '\u007F');
        // An all-ASCII line, or no match at all, returns (-1, 0).
        if (firstNonAscii < 0) return (-1, 0);
        Span<byte> encoded = stackalloc byte[32];
        var scalar = text.AsSpan(firstNonAscii, char.IsSurrogatePair(text, firstNonAscii) ? 2 : 1);
        var encodedLength = encoding.GetBytes(scalar, encoded);
        for (byte length = 1; length < encodedLength; length++)
        {
            for (var start = 0; start + length < encodedLength; start++)
            {
                ReadOnlySpan<byte> candidate = encoded.Slice(start, length);
                if (MatchesLine(encoding, candidate, content, text, buffer))
                {
                    var found = previous.LastIndexOf(candidate);
                    if (found >= 0) return (rangeStart + found, length);
                }
            }
        }
        return (-1, 0);
    }

    private static bool MatchesLine(Encoding encoding, ReadOnlySpan<byte> context, ReadOnlySpan<byte> bytes,
        string text, Span<char> buffer)
    {
        try
        {
            // Takes a fresh-decoder fast path when the largest possible output fits the buffer;
            // otherwise the decoder is primed and replayed. The -1 from a mismatch never equals
            // the length.
            if (context.IsEmpty && encoding.GetMaxCharCount(bytes.Length) <= buffer.Length)
                return buffer[..encoding.GetChars(bytes, buffer)].SequenceEqual(text.AsSpan());
            return MatchPrefix(encoding, context, bytes, text) == text.Length;
        }
        catch (DecoderFallbackException) { return false; }
    }

    /// <summary>
    /// Returns 0 for pages that are not listed stateful. Otherwise it counts leading bytes below
    /// 0x80 that equal their decoded characters, stopping at bytes 14, 15 and 27 and, for 52936, at
    /// 0x7E. Example: bytes "G01" against the text "G01" return 3.
    /// </summary>
    private static int DirectAsciiLength(ReadOnlySpan<byte> bytes, ReadOnlySpan<char> text, int codePage)
    {
        if (!IsStatefulCodePage(codePage)) return 0;
        var length = Math.Min(bytes.Length, text.Length);
        for (var index = 0; index < length; index++)
        {
            var value = bytes[index];
            if (value >= 0x80 || value != text[index] || value is 14 or 15 or 27 || codePage == 52936 && value == 0x7E)
                return index;
        }
        return length;
    }

    /// <summary>
    /// Pages 50220 to 50222 need a pure-ASCII prefix without bytes 27, 14 and 15; 52936 needs one
    /// without 0x7E; 57002 needs only ASCII; every other page returns false.
    /// </summary>
    internal static bool IsUnshiftedAscii(Encoding encoding, ReadOnlySpan<byte> prefix)
        => IsStandardEncoding(encoding) && encoding.CodePage switch
        {
            >= 50220 and <= 50222 => !HasNonAscii(prefix) && !prefix.ContainsAny((byte)27, (byte)14, (byte)15),
            52936 => !HasNonAscii(prefix) && !prefix.Contains((byte)126),
            57002 => !HasNonAscii(prefix),
            _ => false,
        };

    internal static Decoder DecoderAt(Encoding encoding, ReadOnlySpan<byte> context)
    {
        var decoder = encoding.GetDecoder();
        // The context is fed without flushing, so any pending state stays in the decoder, and the
        // characters it produces are thrown away.
        if (!context.IsEmpty) Replay(decoder, context, default, false);
        return decoder;
    }

    /// <summary>
    /// Returns the number of characters the bytes decode to after the context, or -1 as soon as the
    /// output stops matching visible. It does not check that all of visible was produced.
    /// </summary>
    internal static int MatchPrefix(Encoding encoding, ReadOnlySpan<byte> context, ReadOnlySpan<byte> bytes, ReadOnlySpan<char> visible)
        => Replay(DecoderAt(encoding, context), bytes, visible, true);

    private static int Replay(Decoder decoder, ReadOnlySpan<byte> bytes, ReadOnlySpan<char> visible, bool flush)
    {
        // Inputs up to 512 bytes use a stack buffer. Longer ones rent one no bigger than
        // ReplayBufferLength.
        var buffered = bytes.Length > 512 ? ArrayPool<char>.Shared.Rent(Math.Min(bytes.Length, ReplayBufferLength)) : null;
        try
        {
            Span<char> chars = buffered is null ? stackalloc char[512] : buffered;
            int offset = 0;
            bool completed;
            do
            {
                var input = bytes[..Math.Min(bytes.Length, chars.Length - 4)];
                // A tiny parser buffer can empty the span without exhausting it.
                // Do not let the final-block flush discard the unread suffix.
                decoder.Convert(input, chars, flush && input.Length == bytes.Length,
                    out var consumed, out var produced, out completed);
                // Output is compared only when flushing; priming calls pass no visible text.
                if (flush && !visible[offset..].StartsWith(chars[..produced], StringComparison.Ordinal))
                    return -1;
                offset += produced;
                bytes = bytes[consumed..];
            } while (!bytes.IsEmpty || !completed);
            return offset;
        }
        finally { if (buffered is not null) ArrayPool<char>.Shared.Return(buffered); }
    }

    /// <summary>
    /// The first guess is the encoded byte count of the text before the column. It is kept if the
    /// bytes split there into exactly that prefix and the rest; otherwise the cut is searched for.
    /// Example: UTF-8 "Aé=1" at column 2 guesses 3, and "A", C3 A9 decodes to "Aé" while "=1"
    /// follows, so 3 is kept. ExtendClosing reads the character before the column, so the column
    /// must be at least 1.
    /// </summary>
    internal static int OriginalByteOffset(Encoding encoding, ReadOnlySpan<byte> context, ReadOnlySpan<byte> bytes, ReadOnlySpan<char> text, int column)
    {
        var cut = encoding.GetByteCount(text[..column]);
        if (!DecodesAt(encoding, context, bytes, cut, text, column))
            cut = FindColumnCut(encoding, context, bytes, text, column);
        return ExtendClosing(encoding, context, bytes, text, column, cut);
    }

    private static int ExtendClosing(Encoding encoding, ReadOnlySpan<byte> context, ReadOnlySpan<byte> bytes,
        ReadOnlySpan<char> text, int column, int cut)
    {
        if (!IsStandardEncoding(encoding)) return cut;

        // Encodes the scalar just before the column and then flushes; the flush output is whatever
        // the encoder emits only at the end of input. For stateless encodings that output is empty
        // and the cut does not move.
        var encoder = encoding.GetEncoder();
        Span<byte> closing = stackalloc byte[32];
        var scalarLength = char.IsLowSurrogate(text[column - 1]) ? 2 : 1;
        encoder.GetBytes(text.Slice(column - scalarLength, scalarLength), closing, false);
        var suffix = closing[..encoder.GetBytes([], closing, true)];
        // The cut moves past those closing bytes only when they follow it, were not already
        // counted before it, and the split still decodes correctly.
        if (!suffix.IsEmpty && bytes[cut..].StartsWith(suffix) && !bytes[..cut].EndsWith(suffix) &&
            DecodesAt(encoding, context, bytes, cut + suffix.Length, text, column))
            return cut + suffix.Length;
        return cut;
    }

    private static int FindColumnCut(Encoding encoding, ReadOnlySpan<byte> context, ReadOnlySpan<byte> bytes,
        ReadOnlySpan<char> text, int column)
    {
        // Starts at the byte where incremental decoding reaches the column and steps back one byte
        // at a time. It stops early once a clean prefix decodes to fewer characters than the
        // column, because earlier cuts can only give fewer.
        for (var cut = LocateColumn(DecoderAt(encoding, context), bytes, text, column); cut > 0; cut--)
        {
            try
            {
                var visible = MatchPrefix(encoding, context, bytes[..cut], text);
                if (visible == column) return cut;
                if (visible >= 0 && visible < column) break;
            }
            catch (DecoderFallbackException) { }
        }
        throw new InvalidDataException("原始字节无法定位到指定字符。");
    }

    private static int LocateColumn(Decoder decoder, ReadOnlySpan<byte> bytes,
        ReadOnlySpan<char> text, int column)
    {
        // Same buffer rule as Replay, sized by the column instead of the byte count.
        var buffered = column > 512 ? ArrayPool<char>.Shared.Rent(Math.Min(column, ReplayBufferLength)) : null;
        try
        {
            Span<char> chars = buffered is null ? stackalloc char[512] : buffered;
            int visible = 0, offset = 0;
            // The bulk phase never asks for more than column - visible - 1 characters, so it
            // cannot pass the column. Because at least 5 characters remain, the byte slice of
            // requested - 4 is always at least one byte.
            while (column - visible > 5)
            {
                var requested = Math.Min(chars.Length, column - visible - 1);
                var input = bytes.Slice(offset, Math.Min(bytes.Length - offset, requested - 4));
                decoder.Convert(input, chars[..requested], false, out var consumed, out var produced, out _);
                if (consumed == 0 || !text[visible..].StartsWith(chars[..produced], StringComparison.Ordinal))
                    throw new InvalidDataException("原始字节无法定位到指定字符。");
                offset += consumed;
                visible += produced;
            }
            // The final characters are fed one byte at a time, so the returned offset is the first
            // byte count at which the decoded text reaches the column.
            for (; offset < bytes.Length; offset++)
            {
                var produced = decoder.GetChars(bytes.Slice(offset, 1), chars, offset + 1 == bytes.Length);
                if (!text[visible..].StartsWith(chars[..produced], StringComparison.Ordinal)) break;
                visible += produced;
                if (visible >= column) return offset + 1;
            }
            throw new InvalidDataException("原始字节无法定位到指定字符。");
        }
        finally { if (buffered is not null) ArrayPool<char>.Shared.Return(buffered); }
    }

    internal static bool DecodesAt(Encoding encoding, ReadOnlySpan<byte> context, ReadOnlySpan<byte> bytes,
        int offset, ReadOnlySpan<char> text, int column)
    {
        // The unsigned cast also rejects negative offsets.
        if ((uint)offset > (uint)bytes.Length) return false;
        try
        {
            // The prefix is decoded after the context, but the suffix with a fresh decoder, so a
            // valid split is one where the remaining bytes decode on their own.
            return MatchPrefix(encoding, context, bytes[..offset], text) == column &&
                MatchPrefix(encoding, default, bytes[offset..], text[column..]) == text.Length - column;
        }
        catch (DecoderFallbackException) { return false; }
    }

    private static void RejectUnsupportedUnicodePreamble(byte[] bytes)
    {
        // The UTF-16 little-endian BOM is a prefix of the UTF-32 little-endian one, so the first
        // test catches both; the explicit four bytes handle big-endian UTF-32.
        if (bytes.AsSpan().StartsWith(Encoding.Unicode.GetPreamble()) ||
            bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.GetPreamble()) ||
            bytes.AsSpan().StartsWith(Encoding.UTF32.GetPreamble()) ||
            bytes.AsSpan().StartsWith(new byte[] { 0x00, 0x00, 0xFE, 0xFF }))
        {
            throw new InvalidDataException("MPR Source 当前不支持 UTF-16/UTF-32 编码。");
        }
    }

    private static void RejectUnsupportedUnicodeEncoding(Encoding encoding)
    {
        // The same encodings are refused when they are requested explicitly.
        if (encoding.CodePage is 1200 or 1201 or 12000 or 12001)
            throw new InvalidDataException("MPR Source 当前不支持 UTF-16/UTF-32 编码。");
    }

    /// <summary>
    /// Holds the lookahead state between chunks of stateful decoding. Ahead counts bytes of the
    /// following region already fed to the decoder, which the next chunk must skip. Carried holds
    /// characters decoded past a line ending that belong to the next line. MaxLength caps the
    /// lookahead at 4 bytes.
    /// </summary>
    private sealed class EscapeTail
    {
        internal const int MaxLength = 4;

        internal int Ahead;
        internal string Carried = string.Empty;
    }

    /// <summary>
    /// Classes used by the encoding score.
    /// </summary>
    private enum Script
    {
        Neutral,
        Latin,
        Cjk,
        Suspicious,
    }

    /// <summary>
    /// The last endingLength bytes of the input are the line ending. Output that fits the scratch
    /// buffer minus a lookahead reserve is decoded in one DecodeLineEnd call. Larger output is
    /// built with string.Create, streaming the middle of the line through Convert and finishing the
    /// tail with DecodeLineEnd; any characters decoded past the string's length are appended
    /// afterwards.
    /// </summary>
    private static string DecodeChunk(ReadOnlyMemory<byte> input, int endingLength, Encoding encoding,
        Decoder decoder, bool flush, Span<char> chars, EscapeTail? tail, ReadOnlyMemory<byte> following)
    {
        var physical = input[^endingLength..];
        var requested = encoding.GetMaxCharCount(input.Length);
        if (tail is not null)
        {
            // Skips bytes the decoder already consumed as lookahead while finishing the previous
            // line.
            var advanced = Math.Min(input.Length, tail.Ahead);
            input = input[advanced..];
            tail.Ahead -= advanced;
            // Decoder.GetCharCount does not change the decoder state, so this exact count can be
            // taken before the real decode.
            requested = tail.Carried.Length + decoder.GetCharCount(input.Span, flush);
        }
        else if (requested > chars.Length)
            requested = decoder.GetCharCount(input.Span, flush);

        var delayedReserve = tail is null ? 0 : EscapeTail.MaxLength * 2;
        char[]? buffered = requested > chars.Length - delayedReserve
            ? ArrayPool<char>.Shared.Rent(Math.Min(requested, ReplayBufferLength - delayedReserve) + delayedReserve) : null;
        try
        {
            if (buffered is not null) chars = buffered;
            // Only lines longer than the rented cap, roughly 32K characters, reach the streaming
            // path.
            if (requested > chars.Length - delayedReserve)
            {
                ReadOnlyMemory<char> delayed = default;
                var prefix = string.Create(requested - endingLength, (input, physical, decoder, flush, buffered, tail, following, delayedReserve), (target, state) =>
                {
                    var remaining = state.input.Span;
                    var buffer = state.buffered.AsSpan();
                    if (state.tail is not null)
                    {
                        state.tail.Carried.AsSpan().CopyTo(target);
                        target = target[state.tail.Carried.Length..];
                        state.tail.Carried = string.Empty;
                    }
                    // Streams pieces until the remaining prefix and its ending fit in the buffer;
                    // the 2 characters kept back from each piece leave room for the decoder's
                    // pending output.
                    while (target.Length + state.physical.Length > buffer.Length - state.delayedReserve)
                    {
                        var available = buffer.Length - state.delayedReserve - 2;
                        var chunk = remaining[..Math.Min(remaining.Length, available - 4)];
                        state.decoder.Convert(chunk, buffer[..available], false, out var consumed, out var produced, out _);
                        var decoded = buffer[..produced];
                        // A CR or LF decoded in the middle of a line would mean the encoding hid
                        // or created a line break that the byte split did not see.
                        if (decoded.ContainsAny('\r', '\n'))
                            throw new InvalidDataException("源编码改变了物理换行。");
                        decoded.CopyTo(target);
                        target = target[produced..];
                        remaining = remaining[consumed..];
                    }
                    var physicalLength = DecodeLineEnd(remaining, state.physical.Span,
                        state.decoder, state.flush, buffer, state.tail, state.following.Span);
                    // The final decode must fill the rest of the string; extra characters are
                    // allowed only when lookahead carried part of the next line.
                    if (physicalLength < target.Length || physicalLength > target.Length && state.tail is null)
                        throw new InvalidDataException("源编码改变了物理换行。");
                    buffer[..target.Length].CopyTo(target);
                    delayed = state.buffered.AsMemory(target.Length, physicalLength - target.Length);
                });
                return delayed.IsEmpty ? prefix : string.Concat(prefix.AsSpan(), delayed.Span);
            }
            var decodedLength = DecodeLineEnd(input.Span, physical.Span, decoder, flush, chars, tail, following.Span);
            return new string(chars[..decodedLength]);
        }
        finally { if (buffered is not null) ArrayPool<char>.Shared.Return(buffered); }
    }

    private static int DecodeLineEnd(ReadOnlySpan<byte> input, ReadOnlySpan<byte> ending, Decoder decoder,
        bool flush, Span<char> chars, EscapeTail? tail, ReadOnlySpan<byte> following)
    {
        var used = 0;
        // Characters carried over from the previous line come first, since they were decoded from
        // bytes this chunk no longer sees.
        if (tail is not null)
        {
            tail.Carried.AsSpan().CopyTo(chars);
            used = tail.Carried.Length;
        }
        used += decoder.GetChars(input, chars[used..], flush);
        if (tail is not null)
        {
            // Finds the end of the decoded line ending. If it is not there yet, following bytes
            // are fed one at a time, up to MaxLength, flushing on the last one. Example: with
            // ending "\r\n" and decoded "AB", IndexOfAny gives -1, so stateIndex is 1, which is
            // less than 2, and one more byte is fed.
            var stateIndex = ending.IsEmpty ? used : chars[..used].IndexOfAny('\r', '\n') + ending.Length;
            while ((stateIndex < ending.Length || stateIndex > used) && tail.Ahead < Math.Min(following.Length, EscapeTail.MaxLength))
            {
                var one = following.Slice(tail.Ahead++, 1);
                used += decoder.GetChars(one, chars[used..], tail.Ahead == following.Length);
                stateIndex = chars[..used].IndexOfAny('\r', '\n') + ending.Length;
            }
            // Fails when the ending still is not found, or when no lookahead happened but
            // characters remain after the ending.
            if (stateIndex < ending.Length || stateIndex > used || tail.Ahead == 0 && stateIndex != used)
                throw new InvalidDataException("源编码改变了物理换行。");
            // Characters past the ending are held over for the next line.
            tail.Carried = new string(chars[stateIndex..used]);
            used = stateIndex;
        }
        CheckLineEnding(chars[..used], ending);
        // The returned length leaves out the ending characters.
        return used - ending.Length;
    }

    /// <summary>
    /// Casting each ending byte to char works because endings are only CR and LF. The decoded text
    /// must end with exactly those characters and contain no other CR or LF.
    /// </summary>
    private static void CheckLineEnding(ReadOnlySpan<char> decoded, ReadOnlySpan<byte> ending)
    {
        if (decoded.Length < ending.Length ||
            decoded[..^ending.Length].ContainsAny('\r', '\n'))
        { throw new InvalidDataException("源编码改变了物理换行。"); }
        for (var index = 1; index <= ending.Length; index++)
            if (decoded[^index] != (char)ending[^index])
                throw new InvalidDataException("源编码改变了物理换行。");
    }

    private static bool DecodesAcrossBoundary(byte[] bytes, MprEncodedRange[] ranges, int index,
        int start, int lineEnd)
    {
        var range = ranges[index];
        var end = range.End;
        // Extends the span over following same-page ranges, but never past the end of the line.
        while (end < lineEnd && index + 1 < ranges.Length &&
            ranges[index + 1].Encoding.CodePage == range.Encoding.CodePage)
            end = Math.Min(lineEnd, ranges[++index].End);
        // Returns false when no same-page neighbour continues the line, or when the joined bytes
        // still fail to decode.
        if (end == range.End) return false;
        try { range.Encoding.GetCharCount(bytes, start, end - start); return true; }
        catch (DecoderFallbackException) { return false; }
    }

    private static string DecodeStatelessChunk(ReadOnlySpan<byte> bytes, int endingLength,
        Encoding encoding, bool lineHasNonAscii, bool verifyRoundtrip, Span<char> chars,
        Span<byte> roundTrip)
    {
        // A line with no byte above 0x7F is decoded as ASCII, so a chunk of such a line never
        // needs the range's encoding.
        if (!lineHasNonAscii)
            encoding = Encoding.ASCII;
        if (!verifyRoundtrip)
            return encoding.GetString(bytes[..^endingLength]);

        char[]? buffered = null;
        byte[]? roundTripBuffered = null;
        try
        {
            // Buffers are sized to the byte count; for these code pages the decoded character
            // count never exceeds the byte count.
            if (bytes.Length > chars.Length) chars = buffered = ArrayPool<char>.Shared.Rent(bytes.Length);
            if (bytes.Length > roundTrip.Length) roundTrip = roundTripBuffered = ArrayPool<byte>.Shared.Rent(bytes.Length);
            var visible = chars[..encoding.GetChars(bytes, chars)];
            // Decoding and then re-encoding must give back the same bytes. Example: a byte
            // sequence that decodes but would encode differently, such as an alternate encoding of
            // the same character, is rejected.
            if (encoding.GetByteCount(visible) != bytes.Length ||
                !roundTrip[..encoding.GetBytes(visible, roundTrip)].SequenceEqual(bytes))
                throw new InvalidDataException("源编码不能无损映射此字节区间。");
            // The ending bytes are CR or LF, each decoding to one character, so dropping
            // endingLength characters removes exactly the ending.
            return new string(visible[..^endingLength]);
        }
        finally
        {
            if (buffered is not null) ArrayPool<char>.Shared.Return(buffered);
            if (roundTripBuffered is not null) ArrayPool<byte>.Shared.Return(roundTripBuffered);
        }
    }
}
