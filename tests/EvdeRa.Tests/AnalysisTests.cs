/*
 * These tests build small MPR programs from drilling helpers and check board analysis and folder
 * batches. The overlapping program puts two drillings 4 apart; the apart program puts them 100
 * apart. The batch tests write these texts into a fresh folder and compare read, project, custom
 * check and analyzer results item by item. One test adds a broken link so that the failed file can
 * be checked.
 */
using EvdeRa.Analysis;
using Xunit;

namespace EvdeRa.Tests;

public class AnalysisTests
{
    /// <summary>
    /// The second drilling starts 4 from the first, closer than their diameters, so the pair
    /// overlaps.
    /// </summary>
    private static readonly string Overlapping = Mpr.Program(Mpr.Drill("50", "50", "10"), Mpr.Drill("54", "50", "12"));
    private static readonly string Apart = Mpr.Program(Mpr.Drill("50", "50", "10"), Mpr.Drill("150", "50", "12"));

    [Fact]
    public void BoardAnalyzerFindsCollidingDrillingsOnly()
    {
        var hit = MprBoardAnalyzer.Analyze(MprGeometry.Project(Mpr.Read(Overlapping)));
        // With a clearance of 200 the pair still does not overlap, but its gap breaks the
        // clearance.
        var clear = MprBoardAnalyzer.Analyze(MprGeometry.Project(Mpr.Read(Apart)), new MprAnalysisOptions { MinimumClearance = 200 });
        // The excluded id is taken from a second read of the same text and still matches the
        // projected operation.
        var excluded = MprBoardAnalyzer.Analyze(MprGeometry.Project(Mpr.Read(Overlapping)),
            new MprAnalysisOptions { ExcludedOperations = [Mpr.Read(Overlapping).DrillingOperations[1].Id] });

        var relation = Assert.Single(hit.Relations);
        Assert.True(relation.HasOverlap);
        Assert.Equal(0, relation.MinimumDistance);
        Assert.Equal(1, hit.Summary.OverlapPairs);
        Assert.Equal(MprAnalysisExecution.Completed, hit.Execution);
        Assert.Equal(0, clear.Summary.OverlapPairs);
        // 92 is the centre spacing of 100 less two radii of 4, taking the diameter 8 that the
        // editing tests read from the same drilling helper.
        Assert.Equal(92, clear.Relations.Single().ObservedMinimumDistance!.Value, 6);
        Assert.True(clear.Relations.Single().HasClearanceViolation);
        Assert.Empty(excluded.Relations);
        Assert.Contains(excluded.Coverage, item => item.State == MprAnalysisCoverageState.Excluded);
    }

    [Fact]
    public async Task BatchReadsProjectsAndAnalyzesAFolderReportingTheBrokenFile()
    {
        var folder = Mpr.Folder();
        File.WriteAllText(Path.Combine(folder, "a.mpr"), Overlapping);
        File.WriteAllText(Path.Combine(folder, "b.mpr"), Apart);
        // A symbolic link to a file that does not exist makes c.mpr fail to read while a.mpr and
        // b.mpr succeed.
        File.CreateSymbolicLink(Path.Combine(folder, "c.mpr"), Path.Combine(folder, "gone.mpr"));

        var read = await MprBatch.ReadAsync(folder);
        var projected = await MprBatch.ProjectAsync(folder);
        // Resolves both members of each overlapping relation into batch targets; the pair in a.mpr
        // gives two.
        var checkedBatch = await MprBatch.AnalyzeAsync(folder, (context, _) => context.Reports
            .SelectMany(report => report.Relations.Where(relation => relation.HasOverlap)
                .SelectMany(relation => new[] { context.ResolveTarget(report, relation.First), context.ResolveTarget(report, relation.Second) }))
            .OfType<MprBatchTarget>().ToList());
        var analyzed = await MprBatchAnalyzer.AnalyzeAsync(folder);

        Assert.Equal([MprBatchItemState.Completed, MprBatchItemState.Completed, MprBatchItemState.Failed], read.Items.Select(item => item.State));
        Assert.Equal("MPR_BATCH_READ_FAILED", read.Items[2].Issues.Single().Code);
        Assert.Equal(MprBatchOperation.Project, projected.Operation);
        Assert.Equal(2, projected.Count(MprBatchItemState.Completed));
        Assert.Equal(2, checkedBatch.Items[0].Evaluation.Value!.Count);
        Assert.Equal(MprBatchEvaluationState.Succeeded, checkedBatch.Items[1].Evaluation.State);
        Assert.Empty(checkedBatch.Items[1].Evaluation.Value!);
        // The failed file never reaches the check, so its evaluation is NotRun rather than failed.
        Assert.Equal(MprBatchEvaluationState.NotRun, checkedBatch.Items[2].Evaluation.State);
        Assert.Equal([1, 0], analyzed.Items.Take(2).Select(item => item.Reports.Single().Summary.OverlapPairs));
        Assert.Equal(MprBatchItemState.Failed, analyzed.Items[2].State);
    }

    [Fact]
    public async Task BatchPairsFrontAndBackAndRefusesAsynchronousChecks()
    {
        var folder = Mpr.Folder();
        File.WriteAllText(Path.Combine(folder, "panel1007.mpr"), Overlapping);
        File.WriteAllText(Path.Combine(folder, "panel2007.mpr"), Apart);
        // With a left-right arrangement the two numbered panel files are read as one board, giving
        // one item with two files.
        var options = new MprBatchOptions { Read = new MprBoardReadOptions { Arrangement = MprBoardArrangement.LeftRight } };

        var report = await MprBatch.AnalyzeAsync(folder, (context, _) => context.BoardGeometry?.Drillings.Count, options);

        var item = Assert.Single(report.Items);
        Assert.Equal(2, item.Files.Count);
        // Four drillings are the two from each file in the paired board geometry.
        Assert.Equal(4, item.Evaluation.Value);
        Assert.Single(item.Reports);
        // An evaluator that returns a Task is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => MprBatch.AnalyzeAsync(folder, (_, _) => Task.CompletedTask));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => MprBatchAnalyzer.AnalyzeAsync(folder, new MprBatchOptions { MaxConcurrency = 0 }));
    }
}
