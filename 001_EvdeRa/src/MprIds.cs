/*
 * Value types that identify coordinate systems, contour element references and documents. Plane
 * names are normalized so that different spellings of the same plane compare equal. Parsing trims
 * the name, converts it to upper case and accepts one to three ASCII letters or digits. RawValue
 * receives that upper-cased text, and NormalizedValue receives the canonical form.
 */
/*
 * Value-type identifiers that tie snapshots, sections, operations and feature instances to a
 * document. As record structs, they compare equal when all their parts match. Each ToString joins
 * its parts with fixed separators.
 */
namespace EvdeRa;

/// <summary>工作平面或工件参考系名称及其规范化身份。</summary>
/// <param name="RawValue">保留用户输入大小写的原始名称。</param>
/// <param name="NormalizedValue">已转大写并统一无前导零形式的语义名称。</param>
public readonly record struct MprCoordinateSystemId(string RawValue, string NormalizedValue)
{
    /// <summary>应用程序呈现表面使用规范化名称显示。</summary>
    public override string ToString() => NormalizedValue;
    /// <summary>当前名称是否属于 F00–F99 任意平面短名。</summary>
    public bool IsArbitraryPlane
        => NormalizedValue is { Length: 3 } && NormalizedValue[0] == 'F'
            && char.IsAsciiDigit(NormalizedValue[1]) && char.IsAsciiDigit(NormalizedValue[2]);

    internal static bool TryParse(string text, out MprCoordinateSystemId value)
    {
        var upper = text.Trim().ToUpperInvariant();
        // Rejects text that is empty after trimming, longer than three characters, or has any
        // character that is not an ASCII letter or digit.
        if (upper.Length is < 1 or > 3 || upper.Any(character => !char.IsAsciiLetterOrDigit(character)))
        { value = default; return false; }

        string normalized;
        // Worked cases: "7" becomes "07", "f5" becomes "F05", "012" becomes "12", and "b02"
        // becomes "B2". Anything else is kept as upper-cased, so "F12" stays "F12" and "B04" stays
        // "B04".
        switch(upper.Length)
        {
        case 1 when char.IsAsciiDigit(upper[0]):
            normalized = "0" + upper;
            break;
        case 2 when upper[0] == 'F' && char.IsAsciiDigit(upper[1]):
            normalized = $"F0{upper[1]}";
            break;
        case 3 when upper[0] == '0' && char.IsAsciiDigit(upper[1]) && char.IsAsciiDigit(upper[2]):
            normalized = upper[1..];
            break;
        case 3 when upper[0] is >= 'A' and <= 'E' && upper[1] == '0' && upper[2] is >= '0' and <= '3':
            normalized = $"{upper[0]}{upper[2]}";
            break;
        default:
            normalized = upper;
            break;
        }
        value = new(upper, normalized);
        return true;
    }
}

/// <summary>轮廓元素引用，由轮廓序号与元素序号组成。</summary>
/// <param name="ContourNumber">当前节中轮廓链的 1 基可见序号。</param>
/// <param name="ElementNumber">该轮廓链内部元素的 1 基可见序号。</param>
public readonly record struct MprContourElementReference(int ContourNumber, int ElementNumber)
{
    /// <summary>返回 <c>轮廓号:元素号</c> 形式的短文本。</summary>
    public override string ToString() => $"{ContourNumber}:{ElementNumber}";
}

/// <summary>由源身份决定的文档身份。不包含内容修订计数。</summary>
public readonly record struct MprDocumentId
{
    /// <param name="sourceIdentity">由文件系统、资源、内容或宿主确定的稳定源身份。</param>
    public MprDocumentId(string sourceIdentity)
    {
        // Null, empty or whitespace-only identities throw, so every constructed Id has a non-blank
        // Value.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceIdentity);
        Value = sourceIdentity;
    }

    /// <summary>文档稳定身份值。</summary>
    public string Value { get; }
    /// <summary>应用程序呈现表面使用稳定文档身份显示。</summary>
    public override string ToString() => Value;
    /// <summary>从源身份构建文档 ID。</summary>
    internal static MprDocumentId FromSourceIdentity(string sourceIdentity) => new(sourceIdentity);
}


/// <summary>
/// 绑定一份 MPR 文档快照的 content/semantic 双重内容指纹
/// </summary>
public readonly record struct MprSnapshotId(MprDocumentId DocumentId, string ContentFingerprint, string SemanticFingerprint)
{
    public override string ToString() => $"{DocumentId}@{ContentFingerprint}:{SemanticFingerprint}";
}

/// <summary>
/// 定位 MPR section 的文档限定稳定标识
/// </summary>
public readonly record struct MprSectionId(MprDocumentId DocumentId, int Ordinal)
{
    public override string ToString() => $"{DocumentId}#{Ordinal}";
}

/// <summary>
/// Operation 使用 section ordinal 作为下标
/// </summary>
public readonly record struct MprOperationId(MprDocumentId DocumentId, int SectionOrdinal)
{
    /// <summary>
    /// The operation reuses its section's ordinal, so an operation and its section carry the same
    /// number.
    /// </summary>
    public override string ToString() => $"{DocumentId}#operation:{SectionOrdinal}";
}

/// <summary>
/// 特定 Operation 产生的 feature instance 标识；instance 以序号区分
/// </summary>
public readonly record struct MprFeatureInstanceId(MprOperationId OperationId, int InstanceIndex)
{
    /// <summary>
    /// Nests the operation's full text, then "/instance:" and the index, for example
    /// "…#operation:3/instance:0".
    /// </summary>
    public override string ToString() => $"{OperationId}/instance:{InstanceIndex}";
}
