using System.Collections.Generic;

namespace EvdeRa;

/// <summary>
/// One contiguous run of decoded source bytes sharing a single code page.
/// </summary>
/// <param name="ByteLength">The run length in bytes.</param>
/// <param name="CodePage">The Windows code page used to decode the run.</param>
public sealed record MprEncodingRun(int ByteLength, int CodePage);

/// <summary>
/// Records how a source document was decoded into one in-memory source text.
/// </summary>
/// <param name="ContentFingerprint">
/// A deterministic fingerprint of the source bytes, including the
/// byte-order mark when one is present.
/// </param>
/// <param name="PrimaryCodePage">The code page responsible for most decoded bytes.</param>
/// <param name="HasBom">Whether the document began with a UTF-8 byte-order mark.</param>
/// <param name="Runs">The ordered run-length encoding of the decoded bytes.</param>
/// <param name="EncodingInferred">
/// Whether source syntax participated in selecting the primary code page.
/// </param>
public sealed record MprSourceDecoding(
    string ContentFingerprint,
    int PrimaryCodePage,
    bool HasBom,
    IReadOnlyList<MprEncodingRun> Runs,
    bool EncodingInferred = false);
