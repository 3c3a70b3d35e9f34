/*
 * Builds an analysis report from the geometry of a panel program. Both public Analyze overloads
 * pick each feature's programmed or material volume, as the options choose, and sort the features
 * into spaces; AnalyzeCore does the rest. AnalyzeCore first records coverage and diagnostics for
 * every document. Then, space by space, it records boundary findings, sends exact material solids
 * to the collision detector and folds the contacts into one relation per pair of features.
 * Pair-test and result budgets are shared across all spaces, and running out of them marks the
 * report partial.
 */
using EvdeRa.Collision;

namespace EvdeRa.Analysis;

public static class MprBoardAnalyzer
{
    /// <summary>
    /// Analyzes a single face. All features go into one space with no side, no cross-face check is
    /// requested and there are no board-level diagnostics. The raw options are forwarded, and
    /// AnalyzeCore applies the default and freezes them again.
    /// </summary>
    public static MprAnalysisReport Analyze(
        MprGeometryDocument geometry,
        MprAnalysisOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        var settings = options ?? new MprAnalysisOptions();
        return AnalyzeCore(
            geometry.SnapshotId,
            [(geometry, null)],
            [geometry.Features.Select(feature => Entry(feature, settings.Volume == MprAnalysisVolume.Programmed ? feature.ProgrammedVolume : feature.MaterialVolume, null)).ToArray()],
            MprCrossFaceAnalysis.NotRequested,
            [],
            options,
            cancellationToken);
    }

    public static MprAnalysisReport Analyze(
        MprBoardGeometry geometry,
        MprAnalysisOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        var settings = options ?? new MprAnalysisOptions();
        var documents = new List<(MprGeometryDocument geometry, MprBoardSide? side)>();
        if (geometry.FrontGeometry is { } front)
        {
            documents.Add((front, MprBoardSide.Front));
        }

        if (geometry.BackGeometry is { } back)
        {
            documents.Add((back, MprBoardSide.Back));
        }

        // A single face needs no cross-face check. Two faces are checked together only when the
        // board has unified coordinates; otherwise cross-face analysis is reported unavailable.
        var crossFace = documents.Count switch
        {
            < 2 => MprCrossFaceAnalysis.NotRequested,
            _ when geometry.HasUnifiedCoordinates => MprCrossFaceAnalysis.Included,
            _ => MprCrossFaceAnalysis.Unavailable,
        };
        // With unified coordinates, the features of both faces share one space and use world
        // volumes, so front and back features can be paired. Otherwise each document forms its own
        // space with local volumes, and features of different faces are never paired.
        var spaces = geometry.HasUnifiedCoordinates
            ? new[] { geometry.Features.Select(feature => Entry(feature.Source, settings.Volume == MprAnalysisVolume.Programmed ? feature.WorldProgrammedVolume : feature.WorldMaterialVolume, feature.Side)).ToArray() }
            : documents.Select(item => item.geometry.Features.Select(feature => Entry(feature, settings.Volume == MprAnalysisVolume.Programmed ? feature.ProgrammedVolume : feature.MaterialVolume, item.side)).ToArray()).ToArray();
        return AnalyzeCore(
            geometry.SnapshotId,
            documents,
            spaces,
            crossFace,
            geometry.Diagnostics,
            options,
            cancellationToken);
    }

    /// <summary>
    /// Each inner array of spaces is analyzed on its own, while documents supply only coverage and
    /// diagnostics. Cancellation is checked between steps, including just before the report is
    /// built.
    /// </summary>
    private static MprAnalysisReport AnalyzeCore(
        MprGeometrySnapshotId snapshot,
        IReadOnlyList<(MprGeometryDocument geometry, MprBoardSide? side)> documents,
        IReadOnlyList<FeatureEntry[]> spaces,
        MprCrossFaceAnalysis crossFace,
        IEnumerable<MprDiagnostic> boardDiagnostics,
        MprAnalysisOptions? options,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var settings = (options ?? new MprAnalysisOptions()).Freeze();
        var excluded = settings.ExcludedOperations.ToHashSet();
        var coverage = new List<MprAnalysisCoverage>();
        var analyzedSections = new List<MprSectionId>();
        var boundaries = new List<MprBoundaryFinding>();
        var relations = new List<MprMaterialRelation>();
        // Board diagnostics come first. After them come each document's document-level
        // diagnostics, then its geometry-level diagnostics, in document order.
        var diagnostics = new List<MprDiagnostic>(boardDiagnostics);
        foreach (var (geometry, side) in documents)
        {
            token.ThrowIfCancellationRequested();
            diagnostics.AddRange(geometry.Document.Diagnostics);
            diagnostics.AddRange(geometry.Diagnostics);
            // A missing workpiece size adds one unavailable entry with no target, but the
            // document's operations are still processed.
            if (geometry.Workpiece?.Size is null)
            {
                coverage.Add(new MprAnalysisCoverage(null, MprAnalysisCoverageState.Unavailable, "MPR_ANALYSIS_WORKPIECE_UNAVAILABLE"));
            }

            foreach (var projection in geometry.Operations)
            {
                token.ThrowIfCancellationRequested();
                // Clamping consoles appear neither in coverage nor in the analyzed sections.
                if (projection.Operation is MprClampingConsole)
                {
                    continue;
                }

                analyzedSections.Add(projection.Operation.Source.Id);
                // Exclusion takes priority over the projection state, and an exact projection with
                // no instances counts as not geometric. The reason code is built from the state's
                // name, so NotGeometric gives MPR_ANALYSIS_OPERATION_NOTGEOMETRIC.
                var current = excluded.Contains(projection.Operation.Id)
                    ? MprAnalysisCoverageState.Excluded
                    : projection.State switch
                    {
                        MprProjectionState.NotGeometric => MprAnalysisCoverageState.NotGeometric,
                        MprProjectionState.Complete when projection.Instances.Count == 0 => MprAnalysisCoverageState.NotGeometric,
                        MprProjectionState.Complete => MprAnalysisCoverageState.Checked,
                        MprProjectionState.Partial => MprAnalysisCoverageState.Partial,
                        _ => MprAnalysisCoverageState.Unavailable,
                    };
                coverage.Add(new MprAnalysisCoverage(
                    Target(projection.Operation.Source, null, side),
                    current,
                    "MPR_ANALYSIS_OPERATION_" + current.ToString().ToUpperInvariant()));
            }

            // Macros whose semantics are not interpreted are listed as analyzed but are marked
            // unavailable.
            foreach (var macro in geometry.Document.UninterpretedMacros)
            {
                analyzedSections.Add(macro.Id);
                coverage.Add(new MprAnalysisCoverage(
                    Target(macro, null, side),
                    MprAnalysisCoverageState.Unavailable,
                    "MPR_MACRO_SEMANTICS_UNSUPPORTED"));
            }

            var clampingSections = geometry.Document.ClampingConsoles.Select(item => item.Source.Id).ToHashSet();
            foreach (var diagnostic in geometry.Document.Diagnostics.Concat(geometry.Diagnostics).Where(item =>
                         item.Severity != MprDiagnosticSeverity.Info
                         && (item.SectionId is not { } section || !clampingSections.Contains(section))))
            {
                coverage.Add(new MprAnalysisCoverage(
                    diagnostic.SectionId is { } sectionId
                        ? new MprAnalysisTarget(
                            sectionId,
                            null,
                            side,
                            diagnostic.Source?.StartLine ?? 0)
                        : null,
                    MprAnalysisCoverageState.Partial,
                    diagnostic.Code));
            }
        }

        // The budgets are shared by all spaces: each collision run gets what remains, and the pair
        // tests and contacts it used are subtracted afterwards. For example, with MaxPairTests
        // 1000, if the first space uses 700, the second space gets 300.
        var pairLimit = settings.MaxPairTests;
        var resultLimit = settings.MaxResults;
        var limited = false;
        foreach (var spaceItems in spaces)
        {
            token.ThrowIfCancellationRequested();
            // Excluded operations add no boundary findings, no material coverage and no collision
            // bodies.
            var items = spaceItems
                .Where(item => !excluded.Contains(item.Feature.Operation.Id))
                .ToArray();
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                boundaries.Add(new MprBoundaryFinding(item.Target, item.Feature.Boundary));
                // A path that leaves the board adds an unavailable entry carrying the boundary's
                // reason code, which the code treats as non-null for this relation.
                if (item.Feature.Boundary.Relation == MprBoundaryRelation.OutsideBoard)
                {
                    coverage.Add(new MprAnalysisCoverage(item.Target, MprAnalysisCoverageState.Unavailable, item.Feature.Boundary.ReasonCode!));
                }

                // A feature whose boundary needs no board material counts as checked. Otherwise an
                // exact volume is checked if it covers the full path and partial if it does not,
                // and any other volume is unavailable. The volume's own reason code takes priority
                // over the fallback codes, because ?? binds tighter than the conditional.
                var noBoardMaterial = item.Feature.Boundary.Relation == MprBoundaryRelation.NotRequired;
                var materialState = noBoardMaterial
                    ? MprAnalysisCoverageState.Checked
                    : item.Material.State switch
                    {
                        MprMaterialVolumeState.Verified when item.Material.Coverage == MprMaterialCoverage.Complete => MprAnalysisCoverageState.Checked,
                        MprMaterialVolumeState.Verified => MprAnalysisCoverageState.Partial,
                        _ => MprAnalysisCoverageState.Unavailable,
                    };
                coverage.Add(new MprAnalysisCoverage(
                    item.Target,
                    materialState,
                    noBoardMaterial ? "MPR_ANALYSIS_NO_BOARD_MATERIAL" : item.Material.ReasonCode
                        ?? (materialState == MprAnalysisCoverageState.Checked ? "MPR_ANALYSIS_MATERIAL_CHECKED" : "MPR_ANALYSIS_MAIN_PATH_ONLY")));
            }

            // Only exact material volumes become collision bodies. Each component carries the
            // index of its feature within items as its group, so all solids of one feature share a
            // group and contacts can be folded back to features.
            var components = items.SelectMany((entry, index) => entry.Material.State != MprMaterialVolumeState.Verified
                    ? []
                    : entry.Material.Components.Select(component => new ComponentEntry(entry, component, index)))
                .ToArray();
            // Spaces with no exact solids are skipped before the budget check, so they never mark
            // the run limited.
            if (components.Length == 0)
            {
                continue;
            }

            // Once a budget is used up, later spaces are skipped and the run is marked limited.
            if (pairLimit <= 0 || resultLimit <= 0)
            {
                limited = true;
                continue;
            }

            var report = CollisionDetector.Analyze(
                components.Select(item => new CollisionBody(item.Component.Solid, item.Group)).ToArray(),
                settings.CollisionOptions() with { MaxPairTests = pairLimit, MaxResults = resultLimit },
                token);
            pairLimit -= report.PairTests;
            resultLimit -= report.Contacts.Count;
            limited |= report.LimitReached;
            // Each invalid solid marks its feature unavailable, so a feature with several invalid
            // solids gets repeated entries.
            foreach (var index in report.InvalidBodies)
            {
                coverage.Add(new MprAnalysisCoverage(components[index].Entry.Target, MprAnalysisCoverageState.Unavailable, "MPR_ANALYSIS_SOLID_INVALID"));
            }

            // Contacts are grouped by their ordered pair of groups, and the first contact in each
            // group supplies the two features.
            foreach (var group in report.Contacts.GroupBy(pair => (components[pair.FirstIndex].Group, components[pair.SecondIndex].Group)))
            {
                token.ThrowIfCancellationRequested();
                var first = components[group.First().FirstIndex].Entry;
                var second = components[group.First().SecondIndex].Entry;
                var parts = group.Select(pair => new MprComponentRelation(
                    components[pair.FirstIndex].Component.ComponentIndex,
                    components[pair.FirstIndex].Component.SourcePartIndex,
                    components[pair.SecondIndex].Component.ComponentIndex,
                    components[pair.SecondIndex].Component.SourcePartIndex,
                    pair.Contact)).ToArray();
                var hasUnsupported = parts.Any(part => part.Contact.Relation == CollisionRelation.Unsupported);
                var hasViolation = parts.Any(part => part.Contact.Relation == CollisionRelation.Overlapping);
                var hasClearance = parts.Any(part => part.Contact.Relation == CollisionRelation.Separated);
                // Min over the nullable distances gives null when no contact reports a distance.
                var distance = parts.Where(part => part.Contact.Distance is not null).Min(part => part.Contact.Distance);
                // A relation is certain only if this run did not reach its limit, no contact is
                // unsupported, both volumes cover the full path and neither feature has an invalid
                // solid. LimitReached applies to the whole run, so reaching it makes every
                // relation in this space uncertain.
                var certain = !report.LimitReached
                    && !hasUnsupported
                    && first.Material.Coverage == MprMaterialCoverage.Complete
                    && second.Material.Coverage == MprMaterialCoverage.Complete
                    && !report.InvalidBodies.Any(index => components[index].Group == group.Key.Item1 || components[index].Group == group.Key.Item2);
                // Interference forces a distance of 0; otherwise the distance is reported only
                // when the relation is certain.
                var relationDistance = hasViolation ? 0 : certain ? distance : null;
                // The clearance flag subtracts the tolerance from the required clearance. With a
                // requirement of 2 and a tolerance of 0.01, 1.98 is flagged but 1.995 is not, and
                // a null distance is never flagged. A shape is classified only for interfering
                // pairs of drilling features.
                relations.Add(new MprMaterialRelation(
                    first.Target,
                    second.Target,
                    hasViolation,
                    hasClearance,
                    certain,
                    distance,
                    relationDistance,
                    settings.MinimumClearance is { } required && distance < required - settings.Tolerance.Distance,
                    hasViolation && first.Feature is MprDrillingFeature && second.Feature is MprDrillingFeature
                        ? Classify(first.Material, second.Material, settings.Tolerance)
                        : MprOverlapShape.Unclassified,
                    Array.AsReadOnly(parts)));
                // Unsupported contacts make the coverage of both features partial.
                if (hasUnsupported)
                {
                    coverage.Add(new MprAnalysisCoverage(first.Target, MprAnalysisCoverageState.Partial, "MPR_ANALYSIS_RELATION_UNSUPPORTED"));
                    coverage.Add(new MprAnalysisCoverage(second.Target, MprAnalysisCoverageState.Partial, "MPR_ANALYSIS_RELATION_UNSUPPORTED"));
                }
            }
        }

        // Reaching a limit adds one untargeted partial entry and also makes the execution state
        // partial.
        if (limited)
        {
            coverage.Add(new MprAnalysisCoverage(null, MprAnalysisCoverageState.Partial, "MPR_ANALYSIS_LIMIT_REACHED"));
        }

        if (crossFace == MprCrossFaceAnalysis.Unavailable)
        {
            coverage.Add(new MprAnalysisCoverage(null, MprAnalysisCoverageState.Unavailable, "MPR_ANALYSIS_CROSS_FACE_UNAVAILABLE"));
        }

        token.ThrowIfCancellationRequested();
        // Coverage passes through Distinct, so entries that are equal under their type's equality
        // appear only once.
        return new MprAnalysisReport(
            snapshot,
            settings,
            limited ? MprAnalysisExecution.LimitReached : MprAnalysisExecution.Completed,
            crossFace,
            coverage.Distinct(),
            boundaries,
            relations,
            diagnostics,
            analyzedSections);
    }

    /// <summary>
    /// Classifies only pairs where each volume is a single cylinder, and only when the two
    /// cylinders are parallel or antiparallel and each lies on the other's axis. Any other pair
    /// stays unclassified.
    /// </summary>
    private static MprOverlapShape Classify(MprMaterialVolume a, MprMaterialVolume b, CollisionTolerance tolerance)
    {
        if (a.Components.Count != 1
            || b.Components.Count != 1
            || a.Components[0].Solid is not Cylinder first
            || b.Components[0].Solid is not Cylinder second)
        {
            return MprOverlapShape.Unclassified;
        }

        var firstAxis = (first.End - first.Start).Normalize();
        var secondAxis = (second.End - second.Start).Normalize();
        var alignment = Dot(firstAxis, secondAxis);
        // The axes must be parallel or antiparallel within the direction tolerance. With Direction
        // 0.001, the absolute dot product of the unit axes must be at least 0.999.
        if (Math.Abs(alignment) < 1d - tolerance.Direction)
        {
            return MprOverlapShape.Unclassified;
        }

        // Both end points of segment must lie within the distance tolerance of the line through
        // reference's start along its axis.
        bool OnAxis(Cylinder segment, Cylinder reference)
        {
            var offset = reference.End - reference.Start;
            return GeometryDistance.PointToLine(segment.Start, reference.Start, offset) <= tolerance.Distance
                && GeometryDistance.PointToLine(segment.End, reference.Start, offset) <= tolerance.Distance;
        }

        // The check runs both ways, so each cylinder must lie on the other's axis.
        if (!OnAxis(first, second) || !OnAxis(second, first))
        {
            return MprOverlapShape.Unclassified;
        }

        // Radii that differ by more than the tolerance, such as 4 and 2.5, give stepped holes
        // whatever the direction. Equal radii give opposite coaxial holes only when the axes point
        // against each other, and equal holes pointing the same way stay unclassified.
        return Math.Abs(first.Radius - second.Radius) > tolerance.Distance
            ? MprOverlapShape.SteppedHoles
            : alignment < 0d
                ? MprOverlapShape.OppositeCoaxialHoles
                : MprOverlapShape.Unclassified;
    }

    private static double Dot(Vector3 a, Vector3 b) =>
        a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// A target points to the section's id and the start line of its source, and can be narrowed to
    /// one feature instance.
    /// </summary>
    private static MprAnalysisTarget Target(MprSection section, MprFeatureInstanceId? id, MprBoardSide? side) =>
        new(section.Id, id, side, section.Source.StartLine);

    private static FeatureEntry Entry(MprFeatureInstance feature, MprMaterialVolume material, MprBoardSide? side) =>
        new(feature, material, Target(feature.Operation.Source, feature.Id, side));

    /// <summary>
    /// Pairs a feature with the volume chosen for analysis and with its report target.
    /// </summary>
    private sealed record FeatureEntry(MprFeatureInstance Feature, MprMaterialVolume Material, MprAnalysisTarget Target);

    /// <summary>
    /// Represents one solid of a feature; Group is the feature's index within the filtered items of
    /// its space.
    /// </summary>
    private sealed record ComponentEntry(FeatureEntry Entry, MprSolidComponent Component, int Group);
}
