namespace EvdeRa.Editing;

/// <summary>一个具体的字符区间替换。</summary>
public sealed record MprTextEdit(int StartLine, int StartColumn, int EndLine, int EndColumn, string Text);
