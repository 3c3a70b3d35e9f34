/*
 * These tests cover edit sessions, machining parameters, batch editing and edit capability on a
 * three-drilling board. An edit session is started from a document or from source, and its changes
 * either become output text or are saved to disk. A save can end Committed, Unchanged or
 * NotCommitted, and the tests read the files afterwards to check the result. The batch test mixes
 * valid files with a missing path and a blank path to check per-item states, issues and progress.
 */
using EvdeRa.Editing;
using Xunit;

namespace EvdeRa.Tests;

public class EditingTests
{
    /// <summary>
    /// The third drilling is far from the first two, so removing it leaves the close pair.
    /// </summary>
    private static readonly string Board = Mpr.Program(Mpr.Drill("50", "50", "10"), Mpr.Drill("54", "50", "12"), Mpr.Drill("500", "300", "8"));

    private static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void EditingBridgeInsertsSetsAndRemovesWholeSections()
    {
        var document = Mpr.Read(Board);
        var session = MprEditSession.Start(document);

        session.InsertText(document.DrillingOperations[0].Source, "KM", "first");
        session.Set(document.DrillingOperations[1].Diameter, 10.0);
        session.Remove(document.DrillingOperations[2].Source);
        var output = session.PrepareOutput();
        var edited = output.Parse();

        Assert.True(output.HasChanges);
        Assert.Equal(2, edited.DrillingOperations.Count);
        Assert.Equal("first", edited.DrillingOperations[0].Source.FindField("KM")!.Text);
        Assert.Equal(10, edited.DrillingOperations[1].Diameter.Value);
        // Everything before the first drilling section must come out unchanged.
        Assert.StartsWith(Board[..Board.IndexOf("<102")], output.Source!.GetText());
    }

    [Fact]
    public async Task EditSessionCommitsTheChangeAndKeepsTheRestOfTheFile()
    {
        var folder = Mpr.Folder();
        var path = Write(folder, "board.mpr", Board);
        var fromSource = MprEditSession.Start(MprFile.ReadSource(path));
        var fromDocument = MprEditSession.Start(MprFile.Read(path));

        fromSource.Set(fromSource.Document.DrillingOperations[0].Depth, 15.0);
        var saved = await fromSource.SaveAsync();
        // A second save with no new edits reports Unchanged, and the single .bak checked below
        // shows it adds no backup.
        var unchanged = await fromSource.SaveAsync();
        fromDocument.Set(fromDocument.Document.DrillingOperations[1].Depth, 20.0);
        // This session read the file before the first session committed, so its save is not
        // committed.
        var stale = await fromDocument.SaveAsync(new MprSaveOptions { CreateBackup = false });

        Assert.Equal(MprSaveState.Committed, saved.State);
        Assert.Equal(Board.Replace("TI=\"10\"", "TI=\"15\""), File.ReadAllText(path));
        // The backup holds the text as it was before the commit.
        Assert.Equal(Board, File.ReadAllText(saved.BackupPath!));
        Assert.Equal(MprSaveState.Unchanged, unchanged.State);
        Assert.Equal(MprSaveState.NotCommitted, stale.State);
        Assert.Equal(15, MprFile.Read(path).DrillingOperations[0].Depth.Value);
        Assert.Single(Directory.GetFiles(folder, "*.bak"));
    }

    [Fact]
    public async Task EditSessionWritesANewPathOnlyWhenItIsFree()
    {
        var folder = Mpr.Folder();
        var session = MprEditSession.Start(MprFile.Read(Write(folder, "board.mpr", Board)));
        session.Set(session.Document.DrillingOperations[0].Depth, 15.0);
        var taken = Write(folder, "taken.mpr", "other");

        // Saving to a free output path commits there and leaves board.mpr as it was.
        var copy = await session.SaveAsync(new MprSaveOptions { OutputPath = Path.Combine(folder, "copy.mpr") });
        // The path already exists, so the save is refused and its content stays "other".
        var refused = await session.SaveAsync(new MprSaveOptions { OutputPath = taken });

        Assert.Equal(MprSaveState.Committed, copy.State);
        Assert.Equal(Board, File.ReadAllText(Path.Combine(folder, "board.mpr")));
        Assert.Equal(15, MprFile.Read(copy.OutputPath).DrillingOperations[0].Depth.Value);
        Assert.Equal(MprSaveState.NotCommitted, refused.State);
        Assert.Equal("other", File.ReadAllText(taken));
    }

    [Fact]
    public void MachiningSessionDescribesAndUpdatesOperations()
    {
        var document = Mpr.Read(Board);
        var drilling = document.DrillingOperations[0];
        var session = new MprMachiningSession(document);

        var described = MprMachiningParameters.Describe(drilling);
        var fresh = MprMachiningParameters.DescribeNew(MprMachiningKind.VerticalDrilling);
        var candidate = session.PrepareUpdate(drilling, [new MprMachiningChange(MprMachiningParameter.Diameter, "10")]);
        session.Apply(candidate);
        var unplaced = Mpr.Read(Mpr.Program(Mpr.Drill("50", "50", "10", extra: "KO=\"77\"\r\n")));
        // This drilling carries an extra KO field, and the update prepared for it cannot be
        // applied.
        var withoutGeometry = new MprMachiningSession(unplaced).PrepareUpdate(unplaced.DrillingOperations[0], [new MprMachiningChange(MprMachiningParameter.Diameter, "10")]);

        Assert.Equal(MprMachiningKind.VerticalDrilling, MprMachiningParameters.Kind(drilling));
        Assert.Equal("8", described.Single(item => item.Parameter == MprMachiningParameter.Diameter).Text);
        // A new vertical drilling describes its drill mode as "LS".
        Assert.Equal("LS", fresh.Single(item => item.Parameter == MprMachiningParameter.DrillMode).Text);
        Assert.True(candidate.CanApply);
        Assert.Equal(10, candidate.Document!.DrillingOperations[0].Diameter.Value);
        Assert.True(session.HasChanges);
        Assert.False(withoutGeometry.CanApply);
        // A kind value of 1 is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => MprMachiningParameters.DescribeNew((MprMachiningKind)1));
    }

    [Fact]
    public async Task BatchEditorEditsEachFileAndReportsBadEntries()
    {
        var folder = Mpr.Folder();
        var first = Write(folder, "a.mpr", Board);
        var second = Write(folder, "b.mpr", Board);
        var progress = new Reports<MprBatchEditProgress>();
        void Deepen(MprEditSession session) => session.Set(session.Document.DrillingOperations[0].Depth, 11.0);

        // Without options the edits are only prepared, so both files stay as they were.
        var dryRun = await MprBatchEditor.EditAsync(folder, Deepen);
        // The missing file becomes a failed item, while the blank path is not an item at all but
        // an issue on the report.
        var report = await MprBatchEditor.EditAsync([first, second, Path.Combine(folder, "missing.mpr"), " "], Deepen,
            new MprBatchEditOptions { SaveChanges = true, CreateBackup = false }, progress);

        Assert.Equal([MprBatchEditState.Prepared, MprBatchEditState.Prepared], dryRun.Items.Select(item => item.State));
        Assert.Equal([MprBatchEditState.Committed, MprBatchEditState.Committed, MprBatchEditState.Failed], report.Items.Select(item => item.State));
        Assert.Equal("MPR_BATCH_EDIT_FAILED", report.Items[2].Diagnostics.Single().Code);
        Assert.Equal("MPR_BATCH_PATH_INVALID", report.Issues.Single().Code);
        Assert.False(report.Complete);
        // Progress is reported once per item, counting up to the three items.
        Assert.Equal([1, 2, 3], progress.Items.Select(item => item.Completed));
        Assert.Equal(11, MprFile.Read(second).DrillingOperations[0].Depth.Value);
        // CreateBackup is false, so no backup files appear.
        Assert.Empty(Directory.GetFiles(folder, "*.bak"));
    }

    [Fact]
    public void EditCapabilityFollowsHowOftenAFieldOccurs()
    {
        // The extra DU makes the diameter field occur twice, alongside the one the helper writes.
        var document = Mpr.Read(Mpr.Program(Mpr.Drill("50", "50", "10", extra: "DU=\"9\"\r\n")));
        var drilling = document.DrillingOperations[0];

        var single = MprEditCapability.Describe(drilling.Depth);
        var absent = MprEditCapability.Describe(drilling.Z);
        var twice = MprEditCapability.Describe(drilling.Diameter);

        // A field present once can be replaced or removed but not inserted again.
        Assert.Equal((true, false, true, true), (single.CanReplace, single.CanInsert, single.CanRemove, single.CanRemoveAll));
        Assert.Equal((false, true, false, false), (absent.CanReplace, absent.CanInsert, absent.CanRemove, absent.CanRemoveAll));
        // A field present twice allows only removing all of them, and a reason is given for this.
        Assert.Equal((false, false, false, true), (twice.CanReplace, twice.CanInsert, twice.CanRemove, twice.CanRemoveAll));
        Assert.NotNull(twice.Reason);
    }
}
