/*
 * Packages one batch item's inputs and analysis into a read-only context, and assembles the
 * per-item and whole-batch results. The context copies every input sequence once and indexes
 * documents and geometries by document id. It builds a feature index lazily on first lookup,
 * pairing each geometry feature with its board-world counterpart when the board geometry has one.
 * ResolveTarget chains these lookups to turn a report target into its document, section, operation
 * and feature, and yields null as soon as any link does not match. MprBatchReport holds the
 * finished item results and computes counts over them.
 */
using EvdeRa.Collision;

namespace EvdeRa.Analysis;

/// <summary>Evaluation state and value produced for one batch item.</summary>
public sealed record MprBatchEvaluation<TResult>(
    MprBatchEvaluationState State,
    TResult? Value);

/// <summary>Decoded MPR document plus its path and the board side it belongs to.</summary>
public sealed record MprBatchDocument(
    string Path,
    MprBoardSide? Side,
    MprDocument Document);

/// <summary>
/// Read-only view of the input and analysis discovered by a batch.
/// </summary>
public sealed class MprBatchEvaluationContext
{
    /// <summary>
    /// Keyed by each document's own id; ToDictionary throws on a repeated id, so a duplicate
    /// document makes the constructor fail.
    /// </summary>
    private readonly IReadOnlyDictionary<MprDocumentId, MprBatchDocument> _documents;
    /// <summary>
    /// Keyed by the geometry's document id; a document without geometry has no entry, so
    /// FindGeometry returns null for it.
    /// </summary>
    private readonly IReadOnlyDictionary<MprDocumentId, MprGeometryDocument> _geometries;
    /// <summary>
    /// Built only when FindFeature, directly or through ResolveTarget, first reads it, so a feature
    /// id repeated across geometries throws at that moment rather than in the constructor.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<MprFeatureInstanceId, MprBatchFeature>> _features;

    internal MprBatchEvaluationContext(
        int index,
        MprBatchOperation operation,
        IEnumerable<MprBatchFileResult> files,
        IEnumerable<MprBatchDocument> documents,
        MprBoardProgram program,
        IEnumerable<MprAnalysisReport> reports,
        IEnumerable<MprBatchIssue> issues,
        IEnumerable<MprGeometryDocument> geometries,
        MprBoardGeometry boardGeometry)
    {
        Index = index;
        Operation = operation;
        // Each sequence is materialised into a new array here, so later changes to the caller's
        // collections do not alter these lists.
        Files = Array.AsReadOnly(files.ToArray());
        Documents = Array.AsReadOnly(documents.ToArray());
        Program = program;
        Reports = Array.AsReadOnly(reports.ToArray());
        Issues = Array.AsReadOnly(issues.ToArray());
        Geometries = Array.AsReadOnly(geometries.ToArray());
        BoardGeometry = boardGeometry;
        _documents = Documents.ToDictionary(item => item.Document.Id);
        _geometries = Geometries.ToDictionary(item => item.Document.Id);
        _features = new Lazy<IReadOnlyDictionary<MprFeatureInstanceId, MprBatchFeature>>(() =>
            Geometries.SelectMany(geometry => geometry.Features.Select(feature =>
            {
                // A match in the board geometry switches the recorded coordinate space to the
                // board snapshot; without one the feature stays in its geometry's snapshot. The
                // side comes from the owning document and is null if that document is not indexed.
                var boardFeature = BoardGeometry?.FindFeature(feature.Id);
                return new MprBatchFeature(
                    feature,
                    boardFeature is null ? geometry.SnapshotId : BoardGeometry!.SnapshotId,
                    FindDocument(geometry.Document.Id)?.Side,
                    boardFeature);
            }))
            .ToDictionary(item => item.Source.Id));
    }

    public int Index { get; }
    public MprBatchOperation Operation { get; }
    public IReadOnlyList<MprBatchFileResult> Files { get; }
    public IReadOnlyList<MprBatchDocument> Documents { get; }
    public MprBoardProgram? Program { get; }
    public IReadOnlyList<MprGeometryDocument> Geometries { get; }
    public MprBoardGeometry? BoardGeometry { get; }
    public IReadOnlyList<MprAnalysisReport> Reports { get; }
    public IReadOnlyList<MprBatchIssue> Issues { get; }

    /// <summary>
    /// The Find methods return null for unknown ids instead of throwing.
    /// </summary>
    public MprBatchDocument? FindDocument(MprDocumentId id) => _documents.GetValueOrDefault(id);
    public MprGeometryDocument? FindGeometry(MprDocumentId id) => _geometries.GetValueOrDefault(id);
    /// <summary>
    /// Operations are not indexed here; the id's document is looked up first and that document
    /// resolves the operation itself.
    /// </summary>
    public MprOperation? FindOperation(MprOperationId id) =>
        FindDocument(id.DocumentId)?.Document.FindOperation(id);
    public MprBatchFeature? FindFeature(MprFeatureInstanceId id) => _features.Value.GetValueOrDefault(id);

    /// <summary>
    /// Resolves a producer target after first proving the referenced snapshot is
    /// still the one owned by this evaluation context. Stale or forged references
    /// are represented as <c>null</c> rather than validating and returning another
    /// source's parser object under the producer's snapshot identity.
    /// </summary>
    public MprBatchTarget? ResolveTarget(MprAnalysisReport report, MprAnalysisTarget target)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(target);
        // The report must carry the snapshot id of one of this context's reports; a report from
        // another evaluation yields null before any document lookup.
        if (!Reports.Any(item => item.SnapshotId == report.SnapshotId))
        {
            return null;
        }

        var input = FindDocument(target.SectionId.DocumentId);
        var source = input?.Document.FindSection(target.SectionId);
        // The side check applies only when the target names a side. A target with a null Side
        // accepts a document of any side, while one naming a side rejects a document whose side
        // differs, including a document with no side.
        if (input is null || source is null ||
            (target.Side is not null && input.Side != target.Side))
        {
            return null;
        }

        // The operation id reuses the section's document id and ordinal, so a section with ordinal
        // 3 maps to operation 3 of the same document.
        var operationId = new MprOperationId(target.SectionId.DocumentId, target.SectionId.Ordinal);
        // A feature id must point back to that same operation; a feature belonging to another
        // section is rejected.
        if (target.FeatureId is { } featureId && featureId.OperationId != operationId)
        {
            return null;
        }

        // Looking up the feature forces the lazy feature index to be built if it does not exist
        // yet.
        var feature = target.FeatureId is { } requestedFeature ? FindFeature(requestedFeature) : null;
        // A requested but unknown feature gives null, whereas a target with no feature id still
        // resolves, with a null Feature.
        if (target.FeatureId is not null && feature is null)
        {
            return null;
        }

        return new MprBatchTarget(input, source, input.Document.FindOperation(operationId), feature);
    }
}

/// <summary>One source document's immutable view from a multi-file evaluation.</summary>
public sealed record MprBatchItemResult<TResult>(
    int Index,
    MprBatchOperation Operation,
    MprBatchItemState State,
    IReadOnlyList<MprBatchFileResult> Files,
    IReadOnlyList<MprAnalysisReport> Reports,
    IReadOnlyList<MprBatchIssue> Issues,
    MprBatchEvaluation<TResult> Evaluation) :
    MprBatchItemResult(Index, Operation, State, Files, Reports, Issues);

/// <summary>One deterministic progress notification.</summary>
public sealed record MprBatchProgress<TResult>(
    int FinishedItems,
    int DiscoveredItems,
    MprBatchItemResult<TResult> Item);

/// <summary>
/// Immutable enumeration snapshot. Cancellation reports completed items and
/// must not be confused with <see cref="MprBatchItemState.Cancelled"/> source
/// entries, which remain distinct.
/// </summary>
public sealed class MprBatchReport<TResult>
{
    /// <summary>
    /// Items and issues are copied into read-only arrays, while enumerationComplete and cancelled
    /// are stored as given rather than derived from the items.
    /// </summary>
    internal MprBatchReport(
        MprBatchOperation operation,
        bool enumerationComplete,
        bool cancelled,
        IEnumerable<MprBatchItemResult<TResult>> items,
        IEnumerable<MprBatchIssue> issues)
    {
        Operation = operation;
        EnumerationComplete = enumerationComplete;
        Cancelled = cancelled;
        Items = Array.AsReadOnly(items.ToArray());
        Issues = Array.AsReadOnly(issues.ToArray());
    }

    public MprBatchOperation Operation { get; }
    public bool EnumerationComplete { get; }
    public bool Cancelled { get; }
    public IReadOnlyList<MprBatchItemResult<TResult>> Items { get; }
    public IReadOnlyList<MprBatchIssue> Issues { get; }
    /// <summary>
    /// Recomputed on each read, for example two items with 2 and 3 files give 5.
    /// </summary>
    public int DiscoveredFiles => Items.Sum(item => item.Files.Count);
    /// <summary>
    /// Recounted on each call; a state that no item has returns 0.
    /// </summary>
    public int Count(MprBatchItemState state) => Items.Count(item => item.State == state);
}

/// <summary>
/// Source MPR feature in the document's local coordinate space, or mapped into
/// the board's world coordinate space when a <see cref="MprBoardFeatureInstance"/>
/// is available.
/// </summary>
public sealed class MprBatchFeature
{
    /// <summary>
    /// Keeps the source feature and, when present, its board instance; the geometry properties
    /// below choose between them on every read.
    /// </summary>
    internal MprBatchFeature(
        MprFeatureInstance source,
        MprGeometrySnapshotId coordinateSpace,
        MprBoardSide? side,
        MprBoardFeatureInstance? board)
    {
        Source = source;
        CoordinateSpace = coordinateSpace;
        Side = side;
        Board = board;
    }

    /// <summary>
    /// Private, so callers see only the chosen geometry; UsesBoardCoordinates reports whether a
    /// board instance exists.
    /// </summary>
    private MprBoardFeatureInstance? Board { get; }
    public MprFeatureInstance Source { get; }
    public MprGeometrySnapshotId CoordinateSpace { get; }
    public bool UsesBoardCoordinates => Board is not null;
    /// <summary>Null for an unresolved process side.</summary>
    public MprBoardSide? Side { get; }
    /// <summary>
    /// Each property prefers the board's world value and falls back to the source's own value when
    /// there is no board instance or the world value is null.
    /// </summary>
    public MprProgrammingGeometry ProgrammingGeometry =>
        Board?.WorldProgrammingGeometry ?? Source.ProgrammingGeometry;
    public MprMaterialVolume? ProgrammedVolume => Board?.WorldProgrammedVolume ?? Source.ProgrammedVolume;
    public MprMaterialVolume? MaterialVolume => Board?.WorldMaterialVolume ?? Source.MaterialVolume;
    public MprPresentationGeometry? PresentationGeometry =>
        Board?.WorldPresentationGeometry ?? Source.PresentationGeometry;
}

/// <summary>A resolved producer reference for the exact snapshot just evaluated.</summary>
public sealed record MprBatchTarget(
    MprBatchDocument Input,
    MprSection Source,
    MprOperation Operation,
    MprBatchFeature? Feature);
