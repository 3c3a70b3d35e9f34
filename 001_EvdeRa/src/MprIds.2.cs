/*
 * Value-type identifiers that tie snapshots, sections, operations and feature instances to a
 * document. As record structs, they compare equal when all their parts match. Each ToString joins
 * its parts with fixed separators.
 */
namespace EvdeRa;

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
