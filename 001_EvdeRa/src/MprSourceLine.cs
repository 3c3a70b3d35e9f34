using System.Text;

namespace EvdeRa;

/// <summary>
/// One physical source line with its positional and encoding metadata.
/// </summary>
/// <param name="Index">The zero-based line index.</param>
/// <param name="ByteOffset">The byte offset of the first content byte.</param>
/// <param name="ByteLength">The number of content bytes before line ending bytes.</param>
/// <param name="Text">The decoded text without the line ending.</param>
/// <param name="LineEnding">The exact decoded line ending, empty at end of file.</param>
/// <param name="Encoding">The character encoding responsible for this line.</param>
/// <param name="HasNonAscii">Whether the line contains any byte outside ASCII.</param>
internal sealed record MprSourceLine(
    int Index,
    int ByteOffset,
    int ByteLength,
    string Text,
    string LineEnding,
    Encoding Encoding,
    bool HasNonAscii,
    bool IsStatelessAsciiCompatible)
{
    /// <summary>Gets the number of content bytes plus line-ending bytes.</summary>
    public int TotalByteLength => checked(ByteLength + LineEnding.Length);

    /// <summary>Gets the exclusive content end offset.</summary>
    public int ContentEndByteOffset => checked(ByteOffset + ByteLength);

    /// <summary>Gets the exclusive line end offset, including the line ending.</summary>
    public int EndByteOffset => checked(ByteOffset + TotalByteLength);

    /// <summary>Gets the one-based line number.</summary>
    public int Number => Index + 1;

    /// <summary>Gets the number of leading ASCII bytes that can be copied directly.</summary>
    internal int DirectAsciiLength { get; init; }

    /// <summary>Gets the byte offset of a five-byte position context, or -1.</summary>
    internal int PositionContextOffset { get; init; } = -1;

    /// <summary>Gets the byte length of a five-byte position context, or zero.</summary>
    internal byte PositionContextLength { get; init; }

    /// <summary>Gets the physical content span on one line.</summary>
    public MprSourceSpan ContentSpan => new(ByteOffset, ByteLength, Number, Number);
}
