/*
 * Validates and normalizes analysis settings, then hashes them together with a geometry snapshot
 * id into a SHA-256 hex fingerprint. Fingerprint calls Freeze, and Freeze checks the settings,
 * including through the derived collision options, before returning a copy with the excluded
 * operations normalized. The remaining records hold analysis results: targets, coverage, boundary
 * findings and contacts between components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EvdeRa.Collision;

namespace EvdeRa.Analysis;

public sealed record MprAnalysisOptions
{
    public MprAnalysisVolume Volume { get; init; } = MprAnalysisVolume.Material;
    public double? MinimumClearance { get; init; }
    public CollisionTolerance Tolerance { get; init; } = CollisionTolerance.Default;
    public IReadOnlyList<MprOperationId> ExcludedOperations { get; init; } = [];
    public int MaxPairTests { get; init; } = 2_000_000;
    public int MaxResults { get; init; } = 100_000;
    internal MprAnalysisOptions Freeze()
    {
        ArgumentNullException.ThrowIfNull(Tolerance);
        ArgumentNullException.ThrowIfNull(ExcludedOperations);
        if (!Enum.IsDefined(Volume)) { throw new ArgumentOutOfRangeException(nameof(Volume)); }
        // A null clearance passes this check, and CollisionOptions then maps it to a maximum
        // distance of 0.0.
        if (MinimumClearance is { } clearance && (!double.IsFinite(clearance) || clearance < 0.0)) { throw new ArgumentOutOfRangeException(nameof(MinimumClearance)); }
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxPairTests);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxResults);
        CollisionOptions().Validate();
        // Duplicates are removed and ids are sorted ordinally by their string form, so [B, A, B]
        // and [A, B] freeze to the same list and give the same fingerprint.
        return this with { ExcludedOperations = Array.AsReadOnly(ExcludedOperations.Distinct().OrderBy(id => id.ToString(), StringComparer.Ordinal).ToArray()) };
    }
    internal CollisionOptions CollisionOptions() => new() { MaximumDistance = MinimumClearance ?? 0.0, Tolerance = Tolerance, MaxPairTests = MaxPairTests, MaxResults = MaxResults };
    internal string Fingerprint(MprGeometrySnapshotId geometry)
    {
        var frozen = Freeze();
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // The tag is part of the hashed bytes, so changing it changes every fingerprint.
            writer.Write("EvdeRa.Analysis/4");
            writer.Write(geometry.Value);
            writer.Write((int)frozen.Volume);
            // HasValue is written before the value so that a null clearance and an explicit 0.0
            // hash differently.
            writer.Write(frozen.MinimumClearance.HasValue); writer.Write(frozen.MinimumClearance ?? 0.0);
            writer.Write(frozen.Tolerance.Distance); writer.Write(frozen.Tolerance.Direction);
            writer.Write(frozen.MaxPairTests); writer.Write(frozen.MaxResults);
            foreach (var id in frozen.ExcludedOperations) { writer.Write(id.DocumentId.Value); writer.Write(id.SectionOrdinal); }
        }
        // GetBuffer can be longer than the data written, so only the first Length bytes are
        // hashed; leaveOpen keeps the stream usable after the writer is disposed.
        return Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, (int)stream.Length)));
    }
}
public sealed record MprAnalysisTarget(MprSectionId SectionId, MprFeatureInstanceId? FeatureId, MprBoardSide? Side, int Line);
public sealed record MprAnalysisCoverage(MprAnalysisTarget Target, MprAnalysisCoverageState State, string Code);
public sealed record MprBoundaryFinding(MprAnalysisTarget Target, MprBoundaryFacts Facts);
public sealed record MprComponentRelation(int FirstComponent, int? FirstPathPart, int SecondComponent, int? SecondPathPart, CollisionContact Contact);
