/*
 * Key/value entry holding raw and processed value text, each with its own span.
 */
namespace EvdeRa.Syntax;

sealed record MprSyntaxValueEntry(
    string RawKey,
    int OccurrenceIndex,
    string RawValueText,
    string ValueText,
    MprQuoteStyle QuoteStyle,
    MprSourceSpan FullSpan,
    MprSourceSpan RawValueSpan,
    MprSourceSpan ValueSpan) : MprSyntaxEntry(RawKey, OccurrenceIndex, FullSpan)
{
    /// <summary>
    /// A span that starts and ends on different lines counts as multiline.
    /// </summary>
    public bool IsMultiline => FullSpan.StartLine != FullSpan.EndLine;
}
