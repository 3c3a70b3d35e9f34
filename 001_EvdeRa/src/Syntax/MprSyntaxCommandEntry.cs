/*
 * Command entry storing its argument string and exact raw text beside its span.
 */
namespace EvdeRa.Syntax;

sealed record MprSyntaxCommandEntry(
    string RawKey,
    int OccurrenceIndex,
    string Arguments,
    string RawText,
    MprSourceSpan FullSpan) : MprSyntaxEntry(RawKey, OccurrenceIndex, FullSpan);
