/*
 * Applies one caller-supplied set of changes to each file, taken from a folder listing or an
 * explicit list, with a separate edit session per file, one file after another. Both public
 * overloads validate the options and pass a file selection to RunAsync. RunAsync reads each
 * source, starts a session and runs the callback. It then either saves or only prepares the
 * output, depending on SaveChanges. Each file's outcome goes to the progress callback and into the
 * final report, together with any issues from the file selection.
 */
namespace EvdeRa.Editing;

/// <summary>批量编辑多个源文件，每个文件使用独立的编辑会话。</summary>
public static class MprBatchEditor
{
    public static Task<MprBatchEditReport> EditAsync(string directory, Action<MprEditSession> selectChanges, MprBatchEditOptions? options = null, IProgress<MprBatchEditProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var settings = Validate(selectChanges, options);
        return RunAsync(MprFileSelection.DirectoryFiles(directory, settings.Recursive, cancellationToken), selectChanges, settings, progress, cancellationToken);
    }

    public static Task<MprBatchEditReport> EditAsync(IEnumerable<string> files, Action<MprEditSession> selectChanges, MprBatchEditOptions? options = null, IProgress<MprBatchEditProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var settings = Validate(selectChanges, options);
        return RunAsync(MprFileSelection.ExplicitFiles(files, cancellationToken), selectChanges, settings, progress, cancellationToken);
    }

    private static async Task<MprBatchEditReport> RunAsync(MprFileSelection selection, Action<MprEditSession> select, MprBatchEditOptions options, IProgress<MprBatchEditProgress>? progress, CancellationToken token)
    {
        // Every selected file gets a NotRun item first, so files skipped after cancellation still
        // appear in the report.
        var items = selection.Files.Select(path => new MprBatchEditItem(path, MprBatchEditState.NotRun, null, null, null, [], [])).ToArray();
        var issues = selection.Issues.Select(item => new MprBatchEditIssue(item.Code, item.Path, item.Message)).ToList();
        for (var index = 0; index < items.Length && !token.IsCancellationRequested; index++)
        {
            var item = items[index];
            MprEditSession? session = null;
            try
            {
                var source = await MprFile.ReadSourceAsync(item.Path, options.Read, token).ConfigureAwait(false);
                session = MprEditSession.Start(source, options.Read.RuntimeContext);
                // The baseline fingerprint is recorded right after the read, so it survives a
                // later failure in the callback or the save.
                item = item with { Baseline = source.ContentFingerprint };
                session.Select(select);
                // The selection callback takes no token, so cancellation is checked after it
                // returns.
                token.ThrowIfCancellationRequested();
                item = item with { Changes = session.Changes };
                if (options.SaveChanges)
                {
                    var saved = await session.SaveAsync(new MprSaveOptions { CreateBackup = options.CreateBackup }, token).ConfigureAwait(false);
                    // Save states other than Unchanged and Committed map to Failed, and Output
                    // stays null when the save returns no source.
                    item = item with { State = saved.State switch { MprSaveState.Unchanged => MprBatchEditState.Unchanged, MprSaveState.Committed => MprBatchEditState.Committed, _ => MprBatchEditState.Failed }, Output = saved.Source?.ContentFingerprint, BackupPath = saved.BackupPath, Diagnostics = saved.Diagnostics };
                }
                else
                {
                    var prepared = session.PrepareOutput(token);
                    // A dry run that cannot be written counts as Failed even when it has changes;
                    // otherwise it is Prepared if it has changes and Unchanged if not.
                    item = item with { State = !prepared.CanWrite ? MprBatchEditState.Failed : prepared.HasChanges ? MprBatchEditState.Prepared : MprBatchEditState.Unchanged, Output = prepared.Source?.ContentFingerprint, Diagnostics = prepared.Diagnostics };
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Counts as cancelled only when this token fired; changes chosen before the stop
                // are kept if a session had started.
                item = item with { State = MprBatchEditState.Cancelled, Changes = session?.Changes ?? [] };
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
            {
                // Critical runtime exceptions propagate; any other failure leaves a Failed item
                // with one diagnostic carrying the message.
                item = item with { State = MprBatchEditState.Failed, Changes = session?.Changes ?? [], Diagnostics = [MprEditSession.Error("MPR_BATCH_EDIT_FAILED", exception.Message)] };
            }
            items[index] = item;
            // A throwing progress handler is logged as an issue instead of stopping the batch; the
            // count is 1-based, so the third of five files reports 3 of 5.
            try { progress?.Report(new MprBatchEditProgress(index + 1, items.Length, item)); }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException and not AccessViolationException) { issues.Add(new MprBatchEditIssue("MPR_BATCH_PROGRESS_FAILED", item.Path, exception.Message)); }
        }
        return new MprBatchEditReport(selection.Complete, token.IsCancellationRequested, items, issues);
    }

    private static MprBatchEditOptions Validate(Action<MprEditSession> select, MprBatchEditOptions? options)
    {
        ArgumentNullException.ThrowIfNull(select);
        // Null options fall back to defaults.
        var settings = options ?? new MprBatchEditOptions();
        ArgumentNullException.ThrowIfNull(settings.Read);
        // The same Read options are used for every file, so a preset identity is rejected.
        if (settings.Read.SourceIdentity is not null)
        {
            throw new ArgumentException("批量编辑不能覆盖每个文件自己的路径身份。", nameof(options));
        }

        return settings;
    }
}
