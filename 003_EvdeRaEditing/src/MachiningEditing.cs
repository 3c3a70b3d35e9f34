/*
 * Records an edit to a parameter and a parameter's displayed value, and bundles an edit result
 * into a candidate holding output, document, geometry, snapshotted diagnostics and a revision
 * chain; whether it can be applied depends on writable output, a present document and no errors.
 */
namespace EvdeRa.Editing;

using System.Collections.Immutable;

public sealed record MprMachiningChange(MprMachiningParameter Parameter, string? Text);

public sealed record MprMachiningParameterValue(MprMachiningParameter Parameter, string Label, string Key, string? Text, string? Unit, string Group, bool CanRemove, IReadOnlyList<string> Choices);

internal sealed record MprScoringConversion(string? DisabledWhen, string? StartZ, string ReverseText);

internal sealed class MprMachiningRevision(MprScoringConversion? scoring = null, object? identity = null)
{
    /// <summary>
    /// Without a supplied identity a fresh object is created, so each such revision is distinct
    /// from every other by reference.
    /// </summary>
    internal object Identity { get; } = identity ?? new();
    internal MprScoringConversion? Scoring { get; } = scoring;
}

public sealed class MprMachiningCandidate
{
    internal MprMachiningCandidate(MprEditOutput output, MprDocument? document, MprGeometryDocument? geometry, MprOperation? operation, IEnumerable<MprDiagnostic> diagnostics, object? context, ImmutableList<MprMachiningRevision> revisions)
    {
        Output = output;
        Document = document;
        Geometry = geometry;
        Operation = operation;
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics);
        Context = context;
        Revisions = revisions;
    }
    internal MprEditOutput Output { get; }
    internal object? Context { get; }
    internal ImmutableList<MprMachiningRevision> Revisions { get; }
    public MprDocument? Document { get; }
    public MprGeometryDocument? Geometry { get; }
    public MprOperation? Operation { get; }
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }
    /// <summary>
    /// Evaluated on each read; warnings never block applying, only Error severity does.
    /// </summary>
    public bool CanApply => Output.CanWrite && Document is not null && !Diagnostics.Any(item => item.Severity == MprDiagnosticSeverity.Error);
}
