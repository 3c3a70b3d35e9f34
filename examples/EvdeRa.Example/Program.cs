// The libraries' one short example: reads an MPR file and prints what each job computes for it.
using EvdeRa;
using EvdeRa.Collision;
using EvdeRa.Analysis;
using EvdeRa.Editing;

// With no argument the sample path is taken relative to the working directory.
var path = args.Length > 0 ? args[0] : Path.Combine("examples", "sample.mpr");
// The folder is used for the optional tools.xml and for the batch reads and analyses at the end.
var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;

// 1-3: read, round-trip, rebind; a blank path is refused.
var document = MprFile.Read(path);
Console.WriteLine($"1 read: {document.Sections.Count} sections, {document.Macros.Count} macros, {document.Diagnostics.Count} diagnostics");
// A blank path throws ArgumentException, which is caught here and printed.
try { MprFile.Read(" "); } catch (ArgumentException error) { Console.WriteLine($"1 blank path refused: {error.GetType().Name}"); }
// Rebuilds the source from the stored bytes, identity and decoding; "exact" means its text matches
// the file read again from disk.
var restored = MprFile.RestoreSource(document.Source.Bytes, document.Source.SourceIdentity, document.Source.Decoding);
Console.WriteLine($"2 round-trip: {(restored.GetText() == File.ReadAllText(path) ? "exact" : "differs")}, {restored.ByteLength} bytes");
// Rebinds the document to a mirror runtime context and reports whether the snapshot id survived.
var rebound = MprFile.Rebind(document, MprRuntimeContext.ForMirror(true, false));
Console.WriteLine($"3 rebind: snapshot {(rebound.SnapshotId == document.SnapshotId ? "kept" : "changed")}, {rebound.Operations.Count} operations");

// 4-6: semantic model, contours, coordinate systems.
Console.WriteLine($"4 semantic: workpiece {document.Workpiece?.Length.EffectiveValue}x{document.Workpiece?.Width.EffectiveValue}x{document.Workpiece?.Thickness.EffectiveValue}, operations {string.Join(", ", document.Operations.Select(item => item.GetType().Name))}");
foreach (var contour in document.Contours)
    Console.WriteLine($"5 contour {contour.Number}: {string.Join(" ", contour.Elements.Select(item => item.PrimaryCommand))}");
Console.WriteLine($"6 coordinate systems: {string.Join("; ", document.CoordinateSystems.Select(item => $"{item.Id.UntypedValue} {item.State}, X axis {item.LocalToSide?.XAxis}"))}");

// 7-10: geometry, board program and geometry, tool catalog, contour path compensation.
// The tool catalog is the tools.xml beside the file, when there is one.
var toolsPath = Path.Combine(folder, "tools.xml");
// Without a tools.xml beside the file, an empty catalog is used, so tool lookups below find
// nothing.
var catalog = File.Exists(toolsPath) ? MprToolCatalog.LoadWoodWopXml(toolsPath) : new MprToolCatalog([]);
// BuildContourMillingMaterial asks the projection to also build contour milling material.
var geometry = MprGeometry.Project(document, new MprGeometryOptions { ToolCatalog = catalog, BuildContourMillingMaterial = true });
Console.WriteLine($"7 geometry: {geometry.Features.Count} features, {geometry.Drillings.Count} drillings, {geometry.Contours.Sum(item => item.Segments.Count)} contour segments");
Console.WriteLine($"7 drillings: {string.Join("; ", geometry.Drillings.Select(item => $"({item.Entry.X}, {item.Entry.Y}, {item.Entry.Z}) to ({item.End.X}, {item.End.Y}, {item.End.Z}) d{item.Diameter}"))}");
// TryIdentifyFile yields a pair key and side that are not printed; only the bool is shown.
var identified = MprBoardProgram.TryIdentifyFile(path, out var pairKey, out var side);
var loaded = await MprBoardProgram.LoadForFileAsync(path);
var board = MprBoardGeometry.Project(MprBoardProgram.FromDocuments(document), new MprGeometryOptions { ToolCatalog = catalog });
// When no program was loaded, the diagnostic codes are printed in place of a pair status.
Console.WriteLine($"8 board: identified {identified}, program {loaded.Program?.PairStatus.ToString() ?? string.Join(",", loaded.Diagnostics.Select(item => item.Code))}, size {board.Size}, {board.Features.Count} world features, {board.Drillings.Count} world drillings");
foreach (var milling in geometry.ContourMillings)
{
    milling.Operation.Tool.TryGetValue(out var number);
    // Number is forced non-null here; a failed lookup leaves the tool null and the radius blank.
    var tool = catalog.TryGet(number!, out var found) ? found : null;
    Console.WriteLine($"9 tool catalog: {catalog.Tools.Count} tools; section tool {number} resolves to radius {tool?.Radius}");
    var compensation = milling.Compensation;
    // FirstOrDefault gives null when the compensation has no tool centre segments, which prints an
    // empty start.
    Console.WriteLine($"10 compensation: {compensation.State}, side {compensation.ProcessingSide}, {compensation.ToolCenterPathSegments.Count} tool centre segments, first starts at ({compensation.ToolCenterPathSegments.FirstOrDefault()?.SideStart})");
}

// 11: editing bridge, reached through an edit session: insert a field, set one, remove a section.
var bridge = MprEditSession.Start(document);
// Needs at least three drilling operations in the sample; with fewer, the indexing throws.
bridge.InsertText(document.DrillingOperations[0].Source, "KM", "edited");
bridge.Set(document.DrillingOperations[1].Diameter, 10.0);
bridge.Remove(document.DrillingOperations[2].Source);
// Parsing the prepared output gives a fresh document, so counts and values come from the edited
// text.
var bridged = bridge.PrepareOutput().Parse();
Console.WriteLine($"11 editing bridge: {bridged.DrillingOperations.Count} drillings left, second diameter {bridged.DrillingOperations[1].Diameter.EffectiveValue}, {bridged.Source.LineCount} lines (was {document.Source.LineCount})");

// 12: definitions.
var definition = MprMacroCatalog.Find(new MprMacroCode(102));
// Find may return null, which the null-conditional reads turn into blanks.
Console.WriteLine($"12 definitions: {MprMacroCatalog.All.Count} macros; 102 is {definition?.StandardId} with {definition?.Fields.Count} fields; BM=BMR parses {MprVerticalDrillingMode.TryParse("BMR", out var mode)} as {mode.Kind}");

// 13: collision of the first two drillings' bodies.
var first = (Cylinder)geometry.Drillings[0].MaterialVolume.Components[0].Solid;
// The casts assume at least two drillings whose first material component is a Cylinder; any other
// solid throws InvalidCastException.
var second = (Cylinder)geometry.Drillings[1].MaterialVolume.Components[0].Solid;
var contact = CollisionDetector.Evaluate(first, second);
Console.WriteLine($"13 collision of the first two drillings: {contact.Relation}, distance {contact.Distance}");

// 14: edit session from source, commit to a copy in a temporary folder; the sample is never written.
var work = Directory.CreateTempSubdirectory("evdera-example-").FullName;
// Only the copy in the temporary folder is edited and saved, so the sample file stays as it was.
var copy = Path.Combine(work, Path.GetFileName(path));
File.Copy(path, copy);
var session = MprEditSession.Start(MprFile.ReadSource(copy));
// Setting depth on a document read through ReadSource; the value is checked by reading the copy
// back after the save.
session.Set(session.Document.DrillingOperations[0].Depth, 15.0);
var saved = await session.SaveAsync(new MprSaveOptions { CreateBackup = true });
// A null BackupPath prints "none"; otherwise the backup file is said to be kept.
Console.WriteLine($"14 edit session: {saved.State}, backup {(saved.BackupPath is null ? "none" : "kept")}, depth read back {MprFile.Read(copy).DrillingOperations[0].Depth.EffectiveValue}");

// 15: machining session and parameters.
var machining = new MprMachiningSession(document);
// The update is prepared against the in-memory document only; CanApply and the new DU text report
// its outcome.
var candidate = machining.PrepareUpdate(document.DrillingOperations[0], [new MprMachiningChange(MprMachiningParameter.Diameter, "10")]);
Console.WriteLine($"15 machining: kind {MprMachiningParameters.Kind(document.DrillingOperations[0])}, {MprMachiningParameters.Describe(document.DrillingOperations[0]).Count} parameters, {MprMachiningParameters.DescribeNew(MprMachiningKind.Pocket).Count} for a new pocket; update can apply {candidate.CanApply}, new diameter {candidate.Operation?.Source.FindField("DU")?.Text}");

// 16: batch edit over the copy's folder, writing back.
var batch = await MprBatchEditor.EditAsync(work, edit => edit.Set(edit.Document.DrillingOperations[1].Depth, 11.0),
    new MprBatchEditOptions { SaveChanges = true, CreateBackup = false }, new Progress<MprBatchEditProgress>());
// The batch edit runs over the temporary folder, which holds the copy and its backup.
Console.WriteLine($"16 batch edit: {batch.Items.Count} files, states {string.Join(",", batch.Items.Select(item => item.State))}, {batch.Issues.Count} issues");

// 17: edit capability of a present field.
var capability = MprEditCapability.Describe(document.DrillingOperations[0].Diameter);
Console.WriteLine($"17 edit capability of DU: replace {capability.CanReplace}, insert {capability.CanInsert}, remove {capability.CanRemove}");

// 18-19: board analysis and batch analysis of the file's folder.
var analysis = MprBoardAnalyzer.Analyze(geometry);
// The analysis uses the geometry projected above, with its tool catalog.
Console.WriteLine($"18 board analysis: {analysis.Relations.Count} relations, {analysis.Summary.OverlapPairs} overlapping pairs, {analysis.Summary.OutsideInstances} outside, execution {analysis.Execution}");
var read = await MprBatch.ReadAsync(folder);
var projected = await MprBatch.ProjectAsync(folder);
// The evaluator counts overlapping relations across each item's reports; their sum is printed
// below.
var analyzed = await MprBatch.AnalyzeAsync(folder, (context, _) => context.Reports.Sum(report => report.Relations.Count(relation => relation.HasOverlap)));
var byAnalyzer = await MprBatchAnalyzer.AnalyzeAsync(folder);
Console.WriteLine($"19 batch: read {read.DiscoveredFiles} files, projected {projected.Count(MprBatchItemState.Completed)} groups, overlap check found {analyzed.Items.Sum(item => item.Evaluation.Value)} overlapping pairs, analyzer {byAnalyzer.Items.Sum(item => item.Reports.Count)} reports");
// Removes the temporary folder recursively, with the copy and any backup.
Directory.Delete(work, true);
