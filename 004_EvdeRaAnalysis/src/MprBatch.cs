/*
 * Runs a batch of machining-program files through reading, optional geometry projection, optional
 * analysis and an optional caller check, and returns one result per processing group. Each public
 * entry point checks its arguments and options, builds a file selection from a directory or an
 * explicit list, and hands off to RunAsync. The overloads without a check go through
 * RunWithoutEvaluationAsync, which runs the generic path and rebuilds a report without the
 * evaluation type. RunAsync identifies each file's board key and side, groups files into units,
 * sorts them, and runs ProcessAsync on the units concurrently. Each unit's result goes into a
 * pre-filled slot, so report order follows the sorted units rather than completion order.
 */
using System.Runtime.CompilerServices;

namespace EvdeRa.Analysis;

/// <summary>
/// Holds no static fields, so every call builds its own units, result slots and counters, and
/// concurrent batches share no state here.
/// </summary>
public static class MprBatch
{
    /// <summary>
    /// The directory overloads pass settings.Recursive to the selection, while the explicit-list
    /// overloads never read Recursive.
    /// </summary>
    public static Task<MprBatchReport> ReadAsync(string directory, MprBatchOptions? options = null,
        IProgress<MprBatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The method is not async, so argument and option errors throw straight to the caller
        // instead of faulting the returned task.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Options are validated before any selection is created, with the operation deciding which
        // option groups must be present.
        var settings = Validate(options, MprBatchOperation.Read);
        return RunWithoutEvaluationAsync(MprFileSelection.DirectoryFiles(
                directory, settings.Recursive, cancellationToken),
            MprBatchOperation.Read, settings, progress, cancellationToken);
    }
    public static Task<MprBatchReport> ReadAsync(IEnumerable<string> files, MprBatchOptions? options = null,
        IProgress<MprBatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        var settings = Validate(options, MprBatchOperation.Read);
        return RunWithoutEvaluationAsync(MprFileSelection.ExplicitFiles(files, cancellationToken),
            MprBatchOperation.Read, settings, progress, cancellationToken);
    }
    /// <summary>
    /// ValidateEvaluation rejects a null or asynchronous check before any work starts; a null
    /// progress stays null so RunAsync skips the callback, otherwise the Report method group
    /// becomes the callback.
    /// </summary>
    public static Task<MprBatchReport<TResult>> ReadAsync<TResult>(
        string directory, Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate,
        MprBatchOptions? options = null, IProgress<MprBatchProgress<TResult>>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ValidateEvaluation(evaluate);
        var settings = Validate(options, MprBatchOperation.Read);
        return RunAsync(
            MprFileSelection.DirectoryFiles(directory, settings.Recursive, cancellationToken),
            MprBatchOperation.Read, settings, evaluate,
            progress is null ? null : progress.Report, cancellationToken);
    }
    public static Task<MprBatchReport<TResult>> ReadAsync<TResult>(
        IEnumerable<string> files, Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate,
        MprBatchOptions? options = null, IProgress<MprBatchProgress<TResult>>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ValidateEvaluation(evaluate);
        var settings = Validate(options, MprBatchOperation.Read);
        return RunAsync(MprFileSelection.ExplicitFiles(files, cancellationToken),
            MprBatchOperation.Read, settings, evaluate,
            progress is null ? null : progress.Report, cancellationToken);
    }
    /// <summary>
    /// Project differs from Read only in the operation value, which makes Validate require geometry
    /// limits and makes ProcessAsync add the projection stage.
    /// </summary>
    public static Task<MprBatchReport> ProjectAsync(string directory, MprBatchOptions? options = null,
        IProgress<MprBatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var settings = Validate(options, MprBatchOperation.Project);
        return RunWithoutEvaluationAsync(MprFileSelection.DirectoryFiles(
                directory, settings.Recursive, cancellationToken),
            MprBatchOperation.Project, settings, progress, cancellationToken);
    }
    public static Task<MprBatchReport> ProjectAsync(IEnumerable<string> files,
        MprBatchOptions? options = null, IProgress<MprBatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        var settings = Validate(options, MprBatchOperation.Project);
        return RunWithoutEvaluationAsync(MprFileSelection.ExplicitFiles(files, cancellationToken),
            MprBatchOperation.Project, settings, progress, cancellationToken);
    }
    public static Task<MprBatchReport<TResult>> ProjectAsync<TResult>(
        string directory, Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate,
        MprBatchOptions? options = null, IProgress<MprBatchProgress<TResult>>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ValidateEvaluation(evaluate);
        var settings = Validate(options, MprBatchOperation.Project);
        return RunAsync(
            MprFileSelection.DirectoryFiles(directory, settings.Recursive, cancellationToken),
            MprBatchOperation.Project, settings, evaluate,
            progress is null ? null : progress.Report, cancellationToken);
    }
    public static Task<MprBatchReport<TResult>> ProjectAsync<TResult>(
        IEnumerable<string> files, Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate,
        MprBatchOptions? options = null, IProgress<MprBatchProgress<TResult>>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ValidateEvaluation(evaluate);
        var settings = Validate(options, MprBatchOperation.Project);
        return RunAsync(MprFileSelection.ExplicitFiles(files, cancellationToken),
            MprBatchOperation.Project, settings, evaluate,
            progress is null ? null : progress.Report, cancellationToken);
    }
    /// <summary>
    /// Analyze adds the analysis stage after projection and requires Analysis options, which
    /// Validate replaces with a frozen copy.
    /// </summary>
    public static Task<MprBatchReport> AnalyzeAsync(string directory,
        MprBatchOptions? options = null, IProgress<MprBatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var settings = Validate(options, MprBatchOperation.Analyze);
        return RunWithoutEvaluationAsync(MprFileSelection.DirectoryFiles(
                directory, settings.Recursive, cancellationToken),
            MprBatchOperation.Analyze, settings, progress, cancellationToken);
    }
    public static Task<MprBatchReport> AnalyzeAsync(IEnumerable<string> files,
        MprBatchOptions? options = null, IProgress<MprBatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        var settings = Validate(options, MprBatchOperation.Analyze);
        return RunWithoutEvaluationAsync(MprFileSelection.ExplicitFiles(files, cancellationToken),
            MprBatchOperation.Analyze, settings, progress, cancellationToken);
    }
    public static Task<MprBatchReport<TResult>> AnalyzeAsync<TResult>(
        string directory, Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate,
        MprBatchOptions? options = null, IProgress<MprBatchProgress<TResult>>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ValidateEvaluation(evaluate);
        var settings = Validate(options, MprBatchOperation.Analyze);
        return RunAsync(
            MprFileSelection.DirectoryFiles(directory, settings.Recursive, cancellationToken),
            MprBatchOperation.Analyze, settings, evaluate,
            progress is null ? null : progress.Report, cancellationToken);
    }
    public static Task<MprBatchReport<TResult>> AnalyzeAsync<TResult>(
        IEnumerable<string> files, Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate,
        MprBatchOptions? options = null, IProgress<MprBatchProgress<TResult>>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ValidateEvaluation(evaluate);
        var settings = Validate(options, MprBatchOperation.Analyze);
        return RunAsync(MprFileSelection.ExplicitFiles(files, cancellationToken),
            MprBatchOperation.Analyze, settings, evaluate,
            progress is null ? null : progress.Report, cancellationToken);
    }
    /// <summary>
    /// Passing a null check means ProcessAsync never builds an evaluation context, so every result
    /// keeps its NotRun evaluation placeholder.
    /// </summary>
    private static async Task<MprBatchReport> RunWithoutEvaluationAsync(
        MprFileSelection selection, MprBatchOperation operation, MprBatchOptions options,
        IProgress<MprBatchProgress>? progress, CancellationToken token)
    {
        // The callback is adapted by copying the finished count, the total and the item into the
        // non-generic progress type.
        var report = await RunAsync<object?>(selection, operation, options, null,
                progress is null ? null : update => progress.Report(
                    new MprBatchProgress(update.FinishedItems, update.DiscoveredItems,
                        update.Item)), token)
            .ConfigureAwait(false);
        // Items, issues and the completion and cancellation flags are carried over unchanged; only
        // the report type changes.
        return new MprBatchReport(operation, report.EnumerationComplete, report.Cancelled,
            report.Items, report.Issues);
    }
    private static async Task<MprBatchReport<TResult>> RunAsync<TResult>(
        MprFileSelection selection, MprBatchOperation operation, MprBatchOptions options,
        Func<MprBatchEvaluationContext, CancellationToken, TResult>? evaluate,
        Action<MprBatchProgress<TResult>>? progress, CancellationToken token)
    {
        // The same comparer is used for grouping and for sorting, so paths that group together
        // also order consistently.
        var comparer = MprFileSelection.PathComparer;
        // ToArray drains the selection once, before any unit runs; a file that cannot be
        // identified gets a null key and side, so it groups under its own path and forms a
        // single-file unit.
        var input = selection.Files.Select(path =>
        {
            return MprBoardProgram.TryIdentifyFile(path, out var key, out var side)
                ? new Input(path, key, side)
                : new Input(path, null, null);
        }).ToArray();
        var units = new List<(Input[] Files, MprBatchIssue[] Issues)>();
        // Grouping by folder first means a front and back are only paired when they sit in the
        // same folder.
        foreach (var directoryGroup in input.GroupBy(file =>
                     Path.GetDirectoryName(file.Path)!, comparer))
        {
            // Files group by key, falling back to the path; for example a front and a back with
            // the same key in one folder form one unit of two files.
            foreach (var program in directoryGroup.GroupBy(file => file.Key ?? file.Path, comparer))
            {
                var programFiles = program.ToArray();
                // A repeated side value makes the group ambiguous; for example two fronts and one
                // back with one key become three single-file units, the back included, each
                // carrying the pairing issue. The same explicit path listed twice also lands here,
                // since both entries share a null side.
                if (programFiles.GroupBy(file => file.Side).Any(side => side.Count() > 1))
                {
                    foreach (var duplicate in programFiles)
                    {
                        units.Add(([duplicate],
                            [
                                new MprBatchIssue("MPR_PAIRING_AMBIGUOUS", duplicate.Path,
                                    "同目录存在多个同面候选，分别处理文件，不进行双面组合。")
                            ]));
                    }

                    continue;
                }
                // Past the check, each side value appears at most once in a unit, which later lets
                // SingleOrDefault pick the front and back safely.
                units.Add((programFiles, []));
            }
        }
        // Sorting by each unit's first path gives stable indexes whatever order the selection
        // produced; the index is both the result slot and the progress-issue slot.
        units.Sort((a, b) => comparer.Compare(a.Files[0].Path, b.Files[0].Path));
        // Every slot starts as NotRun with its files and pairing issues, so units skipped after
        // cancellation still appear in the report.
        var results = units.Select((unit, index) => Result<TResult>(
                index, operation, MprBatchItemState.NotRun,
                unit.Files.Select(file => new MprBatchFileResult(
                    file.Path, file.Side, MprBatchFileState.NotRun, null)),
                [], unit.Issues,
                new MprBatchEvaluation<TResult>(MprBatchEvaluationState.NotRun, default!)))
            .ToArray();
        // Each slot is written only by the worker for that index, so no locking is needed; empty
        // slots are dropped by OfType when the report is built.
        var progressIssues = new MprBatchIssue[units.Count];
        // Shared across workers and only changed through Interlocked, so each finished unit gets a
        // distinct count even though callbacks may arrive out of order.
        var finished = 0;
        // MaxConcurrency caps how many units run at once. The token is not given to the loop, so
        // cancellation never throws out of it; remaining bodies return early instead.
        await Parallel.ForEachAsync(Enumerable.Range(0, units.Count), new ParallelOptions
        {
            MaxDegreeOfParallelism = options.MaxConcurrency
        }, async (index, _) =>
        {
            // A skipped unit keeps its NotRun placeholder, does not raise the finished count and
            // sends no progress.
            if (token.IsCancellationRequested) return;
            // ProcessAsync turns cancellation into a Cancelled result itself, so any unit that
            // starts fills its slot; only non-recoverable exceptions escape and fault the whole
            // batch.
            results[index] = await ProcessAsync(index, operation, units[index].Files,
                    units[index].Issues, options, evaluate, token)
                .ConfigureAwait(false);
            // The total is the unit count known before the loop; the slot is written before
            // progress is raised, so the reported item matches the report.
            var fullProgress = new MprBatchProgress<TResult>(
                Interlocked.Increment(ref finished), units.Count, results[index]);
            try
            {
                progress?.Invoke(fullProgress);
            }
            catch (Exception exception) when (Recoverable(exception))
            {
                // 进度是观察者回调。忽略失败时只丢失这一条观察事件，并以
                // 确定性的位置记入问题列表；最终报告事实保持不受影响。
                progressIssues[index] = Failure("MPR_BATCH_PROGRESS_FAILED",
                    units[index].Files[0].Path, exception);
            }
        }).ConfigureAwait(false);
        // The cancelled flag is true if the token fired at any point before this line, even when
        // every unit finished. Selection issues are rebuilt from code, path and message, then
        // progress failures follow in unit order.
        return new MprBatchReport<TResult>(operation, selection.Complete,
            token.IsCancellationRequested, results,
            selection.Issues.Select(item => new MprBatchIssue(item.Code, item.Path, item.Message))
                .Concat(progressIssues.OfType<MprBatchIssue>()));
    }
    /// <summary>
    /// Stages run in order: read each file, pair, project unless reading only, analyze only for
    /// Analyze, then the caller check. A recoverable failure in a stage becomes an issue and later
    /// stages still run on what exists; cancellation at any stage lands in the outer catch.
    /// </summary>
    private static async Task<MprBatchItemResult<TResult>> ProcessAsync<TResult>(
        int index, MprBatchOperation operation, Input[] input, MprBatchIssue[] initialIssues,
        MprBatchOptions options,
        Func<MprBatchEvaluationContext, CancellationToken, TResult>? evaluate,
        CancellationToken token)
    {
        // The array mirrors the input order, so files[i] always describes input[i].
        var files = input.Select(file => new MprBatchFileResult(
            file.Path, file.Side, MprBatchFileState.NotRun, null)).ToArray();
        // Copying the pairing issues keeps them ahead of any failures this unit adds.
        var issues = new List<MprBatchIssue>(initialIssues);
        var documents = new List<MprBatchDocument>();
        var reports = new List<MprAnalysisReport>();
        var geometries = new List<MprGeometryDocument>();
        MprBoardGeometry? boardGeometry = null;
        var evaluation = new MprBatchEvaluation<TResult>(MprBatchEvaluationState.NotRun, default!);
        MprBoardProgram? program = null;
        var preparationFailed = false;
        try
        {
            for (var i = 0; i < input.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Identified sides use their own read options; a file with no side uses the
                    // selected-file options.
                    MprReadOptions? itemRead = input[i].Side switch
                    {
                        MprBoardSide.Front => options.Read.FrontReadOptions,
                        MprBoardSide.Back => options.Read.BackReadOptions,
                        _ => options.Read.SelectedReadOptions
                    };
                    var read = await MprFile.ReadAsync(
                            input[i].Path, itemRead, token)
                        .ConfigureAwait(false);
                    // The slot is replaced with a copy marked Read that carries the snapshot id
                    // from the read.
                    files[i] = files[i] with
                    {
                        State = MprBatchFileState.Read,
                        Snapshot = read.SnapshotId
                    };
                    documents.Add(new MprBatchDocument(input[i].Path, input[i].Side, read));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // The file being read is marked Cancelled and later files stay NotRun, then
                    // the outer catch builds the Cancelled result.
                    files[i] = files[i] with { State = MprBatchFileState.Cancelled };
                    throw;
                }
                catch (Exception exception) when (Recoverable(exception))
                {
                    // A failed read does not stop the loop; the other file of a pair is still
                    // read, and the failed one is simply absent from the documents.
                    files[i] = files[i] with { State = MprBatchFileState.Failed };
                    issues.Add(Failure("MPR_BATCH_READ_FAILED", input[i].Path, exception));
                }
            }
            // Checked again because the last read may finish just as the token fires, before
            // pairing starts.
            token.ThrowIfCancellationRequested();
            try
            {
                // A board program is built only when some read document has a side; for example if
                // the front read failed, the front argument is null and only the back document is
                // paired.
                if (documents.Any(item => item.Side is not null))
                {
                    program = MprBoardProgram.FromDocuments(
                        documents.SingleOrDefault(item => item.Side is MprBoardSide.Front)?.Document,
                        documents.SingleOrDefault(item => item.Side is MprBoardSide.Back)?.Document,
                        options.Read.Arrangement);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception) when (Recoverable(exception))
            {
                preparationFailed = true;
                // Pairing failures are attributed to the unit's first input path, as are the later
                // stage failures.
                issues.Add(Failure("MPR_BATCH_PAIRING_FAILED", input[0].Path, exception));
            }
            if (operation != MprBatchOperation.Read)
            {
                try
                {
                    // Whole-board projection needs both documents read and a built program;
                    // otherwise each document is projected alone, so a pair whose back failed to
                    // read, or whose pairing failed, still gets single-side geometry.
                    if (documents.Count == 2 && program is not null)
                    {
                        boardGeometry = MprBoardGeometry.Project(program, options.Geometry, token);
                        // Side geometries from the board projection are also collected in the
                        // list, so the evaluation context sees geometry the same way in both
                        // branches.
                        if (boardGeometry.FrontGeometry is { } front) geometries.Add(front);
                        if (boardGeometry.BackGeometry is { } back) geometries.Add(back);
                    }
                    else
                    {
                        foreach (var document in documents)
                        {
                            // If one projection throws, geometries already added stay in the list
                            // for analysis and evaluation.
                            geometries.Add(MprGeometry.Project(
                                document.Document, options.Geometry, token));
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception) when (Recoverable(exception))
                {
                    preparationFailed = true;
                    issues.Add(Failure("MPR_BATCH_GEOMETRY_FAILED", input[0].Path, exception));
                }
            }
            if (operation == MprBatchOperation.Analyze)
            {
                try
                {
                    // A board projection yields one report for the board; otherwise there is one
                    // report per geometry, so a failed projection can leave fewer or no reports.
                    if (boardGeometry is not null)
                    {
                        reports.Add(MprBoardAnalyzer.Analyze(
                            boardGeometry, options.Analysis, token));
                    }
                    else
                    {
                        foreach (var geometry in geometries)
                        {
                            reports.Add(MprBoardAnalyzer.Analyze(
                                geometry, options.Analysis, token));
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception) when (Recoverable(exception))
                {
                    preparationFailed = true;
                    issues.Add(Failure("MPR_BATCH_ANALYSIS_FAILED", input[0].Path, exception));
                }
            }
            // Last cancellation check before handing the unit to the caller's code.
            token.ThrowIfCancellationRequested();
            // The check runs only when at least one file was read; a unit whose reads all failed
            // keeps a NotRun evaluation.
            if (evaluate is not null && documents.Count > 0)
            {
                try
                {
                    // The context receives the live lists and the files array; Result copies them
                    // only after the check returns.
                    var context = new MprBatchEvaluationContext(
                        index, operation, files, documents, program, reports, issues,
                        geometries, boardGeometry);
                    evaluation = new MprBatchEvaluation<TResult>(
                        MprBatchEvaluationState.Succeeded, evaluate(context, token));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Set before rethrowing so the outer catch reports the evaluation as
                    // Cancelled.
                    evaluation = new MprBatchEvaluation<TResult>(
                        MprBatchEvaluationState.Cancelled, default!);
                    throw;
                }
                catch (Exception exception) when (Recoverable(exception))
                {
                    evaluation = new MprBatchEvaluation<TResult>(
                        MprBatchEvaluationState.Failed, default!);
                    issues.Add(Failure("MPR_BATCH_EVALUATION_FAILED", input[0].Path, exception));
                }
            }
            // No read document means Failed; any failed read, pairing, projection, analysis or
            // check gives PartialFailure; otherwise Completed. For example a pair whose back
            // failed to read is PartialFailure, and a pairing-ambiguity issue alone does not
            // lower the state.
            var state = documents.Count == 0
                ? MprBatchItemState.Failed
                : (preparationFailed || files.Any(file => file.State == MprBatchFileState.Failed)
                   || evaluation.State == MprBatchEvaluationState.Failed)
                    ? MprBatchItemState.PartialFailure
                    : MprBatchItemState.Completed;
            return Result(index, operation, state, files, reports, issues, evaluation);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The cancelled result keeps whatever files, reports, issues and evaluation state
            // existed when the token fired.
            return Result(index, operation, MprBatchItemState.Cancelled, files, reports, issues, evaluation);
        }
    }
    /// <summary>
    /// Each sequence is copied into a read-only array, so later changes to the working lists cannot
    /// reach a returned result.
    /// </summary>
    private static MprBatchItemResult<TResult> Result<TResult>(
        int index, MprBatchOperation operation, MprBatchItemState state,
        IEnumerable<MprBatchFileResult> files, IEnumerable<MprAnalysisReport> reports,
        IEnumerable<MprBatchIssue> issues, MprBatchEvaluation<TResult> evaluation)
        => new(index, operation, state,
            Array.AsReadOnly(files.ToArray()), Array.AsReadOnly(reports.ToArray()),
            Array.AsReadOnly(issues.ToArray()), evaluation);
    /// <summary>
    /// Out-of-memory, stack-overflow and access-violation exceptions are excluded from every catch
    /// filter here and propagate out of the batch.
    /// </summary>
    private static bool Recoverable(Exception exception)
        => exception is not OutOfMemoryException
           && exception is not StackOverflowException
           && exception is not AccessViolationException;
    /// <summary>
    /// The message is the exception's type name, a colon and its message.
    /// </summary>
    private static MprBatchIssue Failure(string code, string path, Exception exception)
        => new(code, path, $"{exception.GetType().Name}: {exception.Message}");
    /// <summary>
    /// The check is a synchronous function; rejecting Task, any Task&lt;T&gt; through
    /// IsAssignableFrom, ValueTask and ValueTask&lt;T&gt; by result type stops an async lambda
    /// before the batch begins. For example a check returning Task&lt;int&gt; throws here.
    /// </summary>
    private static void ValidateEvaluation<TResult>(
        Func<MprBatchEvaluationContext, CancellationToken, TResult> evaluate)
    {
        ArgumentNullException.ThrowIfNull(evaluate);
        var result = typeof(TResult);
        if (typeof(Task).IsAssignableFrom(result) || result == typeof(ValueTask)
            || result.IsGenericType && result.GetGenericTypeDefinition() == typeof(ValueTask<>))
        {
            throw new ArgumentException(
                "逐组检查为同步函数，不能返回 Task 或 ValueTask；所需业务数据请在批次开始前准备。",
                nameof(evaluate));
        }
    }
    /// <summary>
    /// Null options become defaults; geometry limits are checked for Project and Analyze, Analysis
    /// only for Analyze, and MaxConcurrency must be positive so the loop always gets a bounded
    /// degree.
    /// </summary>
    private static MprBatchOptions Validate(MprBatchOptions? options, MprBatchOperation operation)
    {
        var settings = options ?? new MprBatchOptions();
        ArgumentNullException.ThrowIfNull(settings.Read);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.MaxConcurrency);
        if (operation != MprBatchOperation.Read)
        {
            ArgumentNullException.ThrowIfNull(settings.Geometry);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.Geometry.MaxFeatureInstances);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.Geometry.MaxPathSegments);
        }
        // Rejects values cast into the enum that name no defined member.
        if (!Enum.IsDefined(typeof(MprBoardArrangement), settings.Read.Arrangement))
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        // Each file is read with its own path identity, so any SourceIdentity in the front, back
        // or selected read options is refused.
        if (settings.Read.FrontReadOptions?.SourceIdentity is not null
            || settings.Read.BackReadOptions?.SourceIdentity is not null
            || settings.Read.SelectedReadOptions?.SourceIdentity is not null)
        {
            throw new ArgumentException(
                "批量读取使用各自路径身份，不能用一个 SourceIdentity 覆盖多个文件。",
                nameof(options));
        }
        // Read and Project return here, so a null Analysis is accepted for them.
        if (operation != MprBatchOperation.Analyze) return settings;
        ArgumentNullException.ThrowIfNull(settings.Analysis);
        // The with expression returns a new options record holding the frozen analysis settings,
        // leaving the caller's record unchanged.
        return settings with { Analysis = settings.Analysis.Freeze() };
    }
    /// <summary>
    /// Key and Side are both null when the file could not be identified.
    /// </summary>
    private sealed record Input(string Path, string? Key, MprBoardSide? Side);
}
