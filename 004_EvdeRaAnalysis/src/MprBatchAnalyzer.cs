/*
 * Selects machining program files from a folder or an explicit list, groups them per directory and
 * board key so that the front and back of one board are analysed together, and returns one ordered
 * result per group. The public overloads validate the options and any evaluation callback on the
 * caller's thread, then hand a file selection to RunAsync. RunAsync builds and sorts the groups,
 * fills in placeholder results, and runs ProcessAsync for each group under bounded parallelism,
 * writing each result into its own slot. ProcessAsync reads each file, projects and analyses the
 * loaded documents, calls the optional synchronous evaluation, and derives the group's state;
 * recoverable failures become issues instead of exceptions. Cancellation stops new groups from
 * starting and turns groups already running into Cancelled results rather than throwing.
 */
using System.Runtime.CompilerServices;

namespace EvdeRa.Analysis;

/// <summary>
/// 在固定目录或明确选择的文件集合中执行 CPU 受限的攻丝成品检查。默认只读取源文件；
/// 同名正反面会合并为一组并复用一次投影，异常按文件隔离。
/// </summary>
/// <remarks>
/// 即使没有提供逐组检查，也只执行几何读取及 <see cref="MprBoardAnalyzer.Analyze(MprGeometryDocument, MprAnalysisOptions?, System.Threading.CancellationToken)"/>
/// 产生的固定 MPR 结果，不比较工单、图集或污染规则。重复路径、同目录多个同面候选、正反
/// 配对不完整及 EEE 状态不一致会改变结果分组或报告问题，具体由 <see cref="MprBatchIssue"/>
/// 与 <see cref="MprBoardProgram.PairStatus"/> 表达。
///
/// 跨组排序使用与路径匹配一致的平台大小写规则；同一物理板的正反文件始终相邻且顺序固定，
/// 因而线程数量不改变结果。实现不使用静态集合、进程级转换或本机配置写入。
///
/// <para>边界：取消不会回滚任一文件的写入、删除或重命名；已经开始执行的外部系统调用也可能
/// 在取消返回后继续完成。当前有界内存并发实现尚不声明特定设备队列深度；引擎内部仍可能
/// 使用更多线程。</para>
/// </remarks>
public static class MprBatchAnalyzer
{
    /// <summary>只递归或仅读取顶层的 <c>.mpr</c> 文件，再按内建 Windows/Unix 规则确定性地分组。</summary>
    public static Task<MprBatchReport> AnalyzeAsync(string directory, MprBatchOptions? options = null, IProgress<MprBatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Options are checked before the directory is touched; because this method is not async,
        // argument and option errors are thrown straight to the caller, not through the returned
        // task.
        MprBatchOptions settings = Validate(options);
        // DirectoryFiles is called here on the caller's thread, before the run starts; the
        // selection and the run get the same token.
        return RunWithoutEvaluationAsync(
            MprFileSelection.DirectoryFiles(directory, settings.Recursive, cancellationToken),
            settings,
            progress,
            cancellationToken);
    }

    /// <summary>按显式文件路径集合读取 <c>.mpr</c> 并分组。</summary>
    public static Task<MprBatchReport> AnalyzeAsync(IEnumerable<string> files, MprBatchOptions? options = null, IProgress<MprBatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        MprBatchOptions settings = Validate(options);
        // Follows the directory overload exactly, but takes the caller's list as the source of
        // paths.
        return RunWithoutEvaluationAsync(MprFileSelection.ExplicitFiles(files, cancellationToken), settings, progress, cancellationToken);
    }

    /// <summary>目录选择要执行攻丝成品检查，并在有界并发中保持输入顺序调用业务评估。</summary>
    /// <remarks>
    /// <paramref name="evaluate"/> 是同步调用，不能返回 <see cref="Task"/> 或
    /// <see cref="ValueTask"/>；它绑定主板与固定结果，但不重跑工单一致性、图集穷举或污染检查。
    /// 需要 I/O 的逐件或逐组数据应在评估前加载完成。
    /// </remarks>
    public static Task<MprBatchReport<TResult>> AnalyzeAsync<TResult>(
        string directory,
        Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate,
        MprBatchOptions? options = null,
        IProgress<MprBatchProgress<TResult>>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // The callback is checked first, so a null or Task-returning evaluate is rejected before
        // options are validated or any file is selected.
        ValidateEvaluation(evaluate);
        MprBatchOptions settings = Validate(options);
        return RunAsync(
            MprFileSelection.DirectoryFiles(directory, settings.Recursive, cancellationToken),
            settings,
            evaluate,
            progress is null ? null : progress.Report,
            cancellationToken);
    }

    /// <summary>按显式文件路径选择要执行攻丝成品检查，并在有界并发中保持输入顺序调用业务评估。</summary>
    /// <remarks>
    /// <paramref name="evaluate"/> 只接收主板上下文；它不重跑工单一致性、图集穷举或污染检查。
    /// </remarks>
    public static Task<MprBatchReport<TResult>> AnalyzeAsync<TResult>(
        IEnumerable<string> files,
        Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate,
        MprBatchOptions? options = null,
        IProgress<MprBatchProgress<TResult>>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ValidateEvaluation(evaluate);
        MprBatchOptions settings = Validate(options);
        return RunAsync(MprFileSelection.ExplicitFiles(files, cancellationToken), settings, evaluate,
            progress is null ? null : progress.Report, cancellationToken);
    }

    /// <summary>
    /// Runs the generic pipeline with object as the result type and no evaluation, so every item's
    /// evaluation stays NotRun, then rewraps the progress and the report in their non-generic
    /// forms.
    /// </summary>
    private static async Task<MprBatchReport> RunWithoutEvaluationAsync(
        MprFileSelection selection,
        MprBatchOptions options,
        IProgress<MprBatchProgress>? progress,
        CancellationToken token)
    {
        // Each generic update is turned into the non-generic progress type with the same finished
        // and discovered counts and the same item.
        MprBatchReport<object> result = await RunAsync<object>(
            selection, options,
            evaluate: null,
            progress is null ? null :
                update => progress.Report(new MprBatchProgress(
                    update.FinishedItems, update.DiscoveredItems, update.Item)),
            token).ConfigureAwait(false);
        // The non-generic report carries over the enumeration flag, the cancellation flag, the
        // items and the issues; only the result type differs.
        return new MprBatchReport(
            MprBatchOperation.Analyze,
            result.EnumerationComplete,
            result.Cancelled,
            result.Items,
            result.Issues);
    }

    /// <summary>
    /// Result order follows the sorted group order, not completion order, because each parallel
    /// body writes only to its own index in the results array.
    /// </summary>
    private static async Task<MprBatchReport<TResult>> RunAsync<TResult>(
        MprFileSelection selection,
        MprBatchOptions options,
        Func<MprBatchEvaluationContext, CancellationToken, TResult>? evaluate,
        Action<MprBatchProgress<TResult>>? progress,
        CancellationToken token)
    {
        var comparer = MprFileSelection.PathComparer;
        // Files that TryIdentifyFile cannot resolve keep a null key and side; later they are
        // grouped by their own path, so each one normally forms a group of its own.
        Input[] inputs = selection.Files.Select(path =>
        {
            if (MprBoardProgram.TryIdentifyFile(path, out string? key, out MprBoardSide side)) return new Input(path, key, side);
            return new Input(path, null, null);
        }).ToArray();
        var units = new List<(Input[] Files, MprBatchIssue[] Issues)>();

        // Pairing only happens inside one directory: grouping by directory first keeps same-key
        // files in different folders apart, using the same case rule as path matching.
        foreach (var directoryGroup in inputs.GroupBy(static file => Path.GetDirectoryName(file.Path), comparer))
        {
            foreach (var pairGroup in directoryGroup.GroupBy(static file => file.Key ?? file.Path, comparer))
            {
                var pairFiles = pairGroup.ToArray();
                // A side seen twice makes the pairing unclear. Example: in one folder, two Front
                // files and one Back file share a key; the side counts are 2 and 1, so all three
                // become single-file groups, each with its own MPR_PAIRING_AMBIGUOUS issue.
                if (pairFiles.GroupBy(static file => file.Side).Any(static side => side.Count() > 1))
                {
                    foreach (Input file in pairFiles)
                    {
                        units.Add(([file], [new MprBatchIssue("MPR_PAIRING_AMBIGUOUS", file.Path,
                            "同目录存在多个同面候选，仅检查当前文件内部关系。")]));
                    }

                    continue;
                }

                // Otherwise the whole key group, with at most one file per side value, becomes one
                // group; ProcessAsync's SingleOrDefault lookups rely on that.
                units.Add((pairFiles, []));
            }
        }

        // Groups are ordered by their first file's path, so result indexes do not depend on
        // enumeration order or thread timing.
        units.Sort((a, b) => comparer.Compare(a.Files[0].Path, b.Files[0].Path));
        // Every group gets a NotRun placeholder up front; a group skipped after cancellation keeps
        // it, so the report still lists every group at its index.
        MprBatchItemResult<TResult>[] results = units.Select(
            (unit, index) => Result<TResult>(index, MprBatchItemState.NotRun,
                unit.Files.Select(static file => new MprBatchFileResult(file.Path, file.Side, MprBatchFileState.NotRun, null)),
                [], unit.Issues,
                new MprBatchEvaluation<TResult>(MprBatchEvaluationState.NotRun, default!))).ToArray();
        // One slot per group lets concurrent progress failures be stored without locking; empty
        // slots stay null and are dropped by OfType at the end.
        var progressIssues = new MprBatchIssue[units.Count];
        int finished = 0;

        // The token is not passed to ForEachAsync; each body checks it instead, so cancellation
        // ends the loop without throwing and groups that have not started stay NotRun.
        await Parallel.ForEachAsync(Enumerable.Range(0, units.Count),
            new ParallelOptions { MaxDegreeOfParallelism = options.MaxConcurrency },
            async (index, _) =>
            {
                if (token.IsCancellationRequested) return;
                results[index] = await ProcessAsync(index, units[index].Files, units[index].Issues,
                    options, evaluate, token).ConfigureAwait(false);
                // Interlocked.Increment gives each update a distinct finished count, but callbacks
                // run on worker threads, so updates can reach the callback out of count order.
                var update = new MprBatchProgress<TResult>(Interlocked.Increment(ref finished), units.Count, results[index]);
                // A recoverable exception from the progress callback is recorded against the
                // group's first file instead of ending the batch; the group's result is already
                // stored by then.
                try { progress?.Invoke(update); }
                catch (Exception exception) when (Recoverable(exception))
                {
                    progressIssues[index] = Failure("MPR_BATCH_PROGRESS_FAILED", units[index].Files[0].Path, exception);
                }
            }).ConfigureAwait(false);

        // The cancellation flag is read after the loop, so a cancel that arrives after the last
        // group finished still marks the report cancelled; selection issues are copied and listed
        // before progress issues.
        return new MprBatchReport<TResult>(MprBatchOperation.Analyze, selection.Complete, token.IsCancellationRequested, results,
            selection.Issues.Select(static item => new MprBatchIssue(item.Code, item.Path, item.Message))
                .Concat(progressIssues.OfType<MprBatchIssue>()));
    }

    /// <summary>
    /// Handles one group end to end; a cancel at any stage returns a Cancelled item that keeps the
    /// file states, reports and issues gathered so far.
    /// </summary>
    private static async Task<MprBatchItemResult<TResult>> ProcessAsync<TResult>(
        int index,
        Input[] input,
        MprBatchIssue[] initialIssues,
        MprBatchOptions options,
        Func<MprBatchEvaluationContext, CancellationToken, TResult>? evaluate,
        CancellationToken token)
    {
        // Each file's state starts as NotRun and is replaced in place through record
        // with-expressions as its read succeeds, fails or is cancelled.
        MprBatchFileResult[] files = input.Select(static file => new MprBatchFileResult(file.Path, file.Side, MprBatchFileState.NotRun, null)).ToArray();
        // Pairing issues from grouping come first, ahead of read, analysis and evaluation issues.
        var issues = new List<MprBatchIssue>(initialIssues);
        var documents = new List<MprBatchDocument>();
        var reports = new List<MprAnalysisReport>();
        var geometries = new List<MprGeometryDocument>();
        MprBoardGeometry? boardGeometry = null;
        MprBatchEvaluation<TResult> evaluation = new(MprBatchEvaluationState.NotRun, default!);
        MprBoardProgram? program = null;
        bool analysisFailed = false;

        try
        {
            for (int i = 0; i < input.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Options follow the file's side; a file with no identified side uses
                    // SelectedReadOptions.
                    MprReadOptions read = input[i].Side switch
                    {
                        MprBoardSide.Front => options.Read.FrontReadOptions,
                        MprBoardSide.Back => options.Read.BackReadOptions,
                        _ => options.Read.SelectedReadOptions,
                    };
                    MprDocument document = await MprFile.ReadAsync(input[i].Path, read, token).ConfigureAwait(false);
                    files[i] = files[i] with { State = MprBatchFileState.Read, Snapshot = document.SnapshotId };
                    documents.Add(new MprBatchDocument(input[i].Path, input[i].Side, document));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only a cancel of this batch's token counts as cancellation; an
                    // OperationCanceledException from any other source falls to the next catch and
                    // is recorded as a read failure.
                    files[i] = files[i] with { State = MprBatchFileState.Cancelled };
                    throw;
                }
                catch (Exception exception) when (Recoverable(exception))
                {
                    // A failed read does not stop the other side of the pair; the group goes on
                    // with whatever documents did load.
                    files[i] = files[i] with { State = MprBatchFileState.Failed };
                    issues.Add(Failure("MPR_BATCH_READ_FAILED", input[i].Path, exception));
                }
            }

            // Checked between stages so that a cancel during the last read is not followed by
            // projection work.
            token.ThrowIfCancellationRequested();

            try
            {
                // A program is built only when at least one loaded document has a side; a side
                // that is missing or failed to read is passed as null.
                if (documents.Any(static item => item.Side is not null))
                    program = MprBoardProgram.FromDocuments(
                        documents.SingleOrDefault(static item => item.Side == MprBoardSide.Front)?.Document,
                        documents.SingleOrDefault(static item => item.Side == MprBoardSide.Back)?.Document,
                        options.Read.Arrangement);

                // With two loaded documents, program is non-null and the board is projected once
                // as a whole, giving one report; otherwise each document is projected and analysed
                // alone. Example: a pair whose back read failed takes the else branch and yields
                // one report.
                if (documents.Count == 2)
                {
                    boardGeometry = MprBoardGeometry.Project(program!, options.Geometry, token);
                    if (boardGeometry.FrontGeometry is MprGeometryDocument front) geometries.Add(front);
                    if (boardGeometry.BackGeometry is MprGeometryDocument back) geometries.Add(back);
                    reports.Add(MprBoardAnalyzer.Analyze(boardGeometry, options.Analysis, token));
                }
                else
                {
                    foreach (MprBatchDocument document in documents)
                    {
                        MprGeometryDocument projection = MprGeometry.Project(document.Document, options.Geometry, token);
                        geometries.Add(projection);
                        reports.Add(MprBoardAnalyzer.Analyze(projection, options.Analysis, token));
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception) when (Recoverable(exception))
            {
                // An analysis failure is tied to the group's first path; reports already added by
                // the single-document loop are kept.
                analysisFailed = true;
                issues.Add(Failure("MPR_BATCH_ANALYSIS_FAILED", input[0].Path, exception));
            }

            token.ThrowIfCancellationRequested();

            // Evaluation still runs after an analysis failure as long as one document loaded, so
            // the context may hold a null program or board geometry and fewer reports.
            if (evaluate is not null && documents.Count > 0)
            {
                try
                {
                    var context = new MprBatchEvaluationContext(index, MprBatchOperation.Analyze, files, documents, program, reports, issues, geometries, boardGeometry);
                    evaluation = new MprBatchEvaluation<TResult>(MprBatchEvaluationState.Succeeded, evaluate(context, token));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // The Cancelled evaluation state is set before rethrowing, so the outer catch
                    // puts it into the Cancelled item.
                    evaluation = new MprBatchEvaluation<TResult>(MprBatchEvaluationState.Cancelled, default!);
                    throw;
                }
                catch (Exception exception) when (Recoverable(exception))
                {
                    evaluation = new MprBatchEvaluation<TResult>(MprBatchEvaluationState.Failed, default!);
                    issues.Add(Failure("MPR_BATCH_EVALUATION_FAILED", input[0].Path, exception));
                }
            }

            // Failed when there is no report and no successful evaluation, e.g. every read failed;
            // PartialFailure when something failed but a report or successful evaluation exists,
            // e.g. analysis threw yet evaluate returned; otherwise Completed. Without evaluate,
            // only the reports and failures decide.
            MprBatchItemState state = reports.Count == 0 && evaluation.State != MprBatchEvaluationState.Succeeded
                ? MprBatchItemState.Failed
                : analysisFailed || files.Any(static file => file.State == MprBatchFileState.Failed) || evaluation.State == MprBatchEvaluationState.Failed
                    ? MprBatchItemState.PartialFailure
                    : MprBatchItemState.Completed;
            return Result(index, state, files, reports, issues, evaluation);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The result is returned rather than rethrown, so ForEachAsync stores this partial
            // item and the other groups are not faulted.
            return Result(index, MprBatchItemState.Cancelled, files, reports, issues, evaluation);
        }
    }

    /// <summary>
    /// Copies each sequence into a read-only array at this moment, so later changes to the working
    /// lists do not show up in the result.
    /// </summary>
    private static MprBatchItemResult<TResult> Result<TResult>(
        int index,
        MprBatchItemState state,
        IEnumerable<MprBatchFileResult> files,
        IEnumerable<MprAnalysisReport> reports,
        IEnumerable<MprBatchIssue> issues,
        MprBatchEvaluation<TResult> evaluation) =>
        new(index, MprBatchOperation.Analyze, state, Array.AsReadOnly(files.ToArray()),
            Array.AsReadOnly(reports.ToArray()), Array.AsReadOnly(issues.ToArray()), evaluation);

    /// <summary>
    /// Exceptions outside these three types are caught by the stage filters and reported as issues;
    /// these three propagate out of the batch.
    /// </summary>
    private static bool Recoverable(Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException);

    /// <summary>
    /// The issue message keeps only the exception's type name and message, e.g.
    /// "InvalidDataException: &lt;message&gt;"; the stack trace is dropped.
    /// </summary>
    private static MprBatchIssue Failure(string code, string path, Exception exception) =>
        new(code, path, $"{exception.GetType().Name}: {exception.Message}");

    private static void ValidateEvaluation<TResult>(Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate)
    {
        ArgumentNullException.ThrowIfNull(evaluate);
        // The delegate type alone cannot exclude tasks, so TResult is checked by reflection:
        // IsAssignableFrom covers Task and every Task<T>, while ValueTask<T> is a separate struct
        // and needs the generic-definition test.
        Type resultType = typeof(TResult);
        // 业务评估是无 await 的同步回调；异步未定型句柄会把等待安排在 analyzer 取得
        // 评估结果和重新取消检查之后，也无法表达必须完成的副作用。
        if (typeof(Task).IsAssignableFrom(resultType) || resultType == typeof(ValueTask) ||
            resultType.IsGenericType && resultType.GetGenericTypeDefinition() == typeof(ValueTask<>))
        {
            throw new ArgumentException(
                "逐组检查为同步函数，不能返回 Task 或 ValueTask；所需业务数据请在批次开始前准备。",
                nameof(evaluate));
        }
    }

    private static MprBatchOptions Validate(MprBatchOptions? options)
    {
        // A null options argument falls back to a default instance, which goes through the same
        // checks.
        MprBatchOptions settings = options ?? new();
        ArgumentNullException.ThrowIfNull(settings.Read);
        ArgumentNullException.ThrowIfNull(settings.Geometry);
        ArgumentNullException.ThrowIfNull(settings.Analysis);
        // Concurrency and both geometry limits must be at least 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.MaxConcurrency);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.Geometry.MaxFeatureInstances);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.Geometry.MaxPathSegments);
        // Enum.IsDefined rejects arrangement values cast from numbers that have no named member.
        if (!Enum.IsDefined(settings.Read.Arrangement)) throw new ArgumentOutOfRangeException(nameof(options));
        // All three read option sets are checked, since any of them can be chosen depending on a
        // file's side.
        if (settings.Read.FrontReadOptions?.SourceIdentity is not null ||
            settings.Read.BackReadOptions?.SourceIdentity is not null ||
            settings.Read.SelectedReadOptions?.SourceIdentity is not null)
        {
            throw new ArgumentException("批量读取使用各自路径身份，不能用一个 SourceIdentity 覆盖多个文件。", nameof(options));
        }
        // The with-expression returns a new options record, so the caller's instance is left
        // unchanged; the copy carries the Freeze() result, which all parallel groups share.
        return settings with { Analysis = settings.Analysis.Freeze() };
    }

    /// <summary>
    /// Key and Side are null for files that TryIdentifyFile could not identify.
    /// </summary>
    private sealed record Input(string Path, string? Key, MprBoardSide? Side);
}
