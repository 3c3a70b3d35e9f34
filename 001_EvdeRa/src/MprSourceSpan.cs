/*
 * Spans built through the constructor have non-negative byte values, a start line of at least 1
 * and an end line no earlier than the start line.
 */
namespace EvdeRa;

public readonly record struct MprSourceSpan
{
    public MprSourceSpan(int byteOffset, int byteLength, int startLine, int endLine)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(byteOffset);
        ArgumentOutOfRangeException.ThrowIfNegative(byteLength);
        ArgumentOutOfRangeException.ThrowIfLessThan(startLine, 1);
        // A span on a single line passes, with EndLine equal to StartLine.
        ArgumentOutOfRangeException.ThrowIfLessThan(endLine, startLine);

        ByteOffset = byteOffset;
        ByteLength = byteLength;
        StartLine = startLine;
        EndLine = endLine;
    }

    public int ByteOffset { get; }

    public int ByteLength { get; }

    public int StartLine { get; }

    public int EndLine { get; }

    /// <summary>
    /// With checked arithmetic, an offset of int.MaxValue plus a length of 1 throws
    /// OverflowException rather than wrapping negative.
    /// </summary>
    public int EndByteOffset => checked(ByteOffset + ByteLength);

    public bool IsEmpty => ByteLength == 0;
}
