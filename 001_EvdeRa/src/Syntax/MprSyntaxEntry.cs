/*
 * Base for entries: raw key, occurrence index, full span.
 */
namespace EvdeRa.Syntax;

abstract record MprSyntaxEntry(
    string RawKey,
    int OccurrenceIndex,
    MprSourceSpan FullSpan);
