namespace EvdeRa.Editing;

/// <summary>一条尚未提交的文本差异；原始值和新值都被保留。</summary>
public sealed record MprEditChange(MprSectionId? SectionId, string? Key, bool Variable, MprEditKind Kind, string? OriginalText, string? Text, int? OccurrenceIndex = null, MprSourceSpan? Source = null);
