/*
 * Hashes a file's bytes to an uppercase hex SHA-256 string, or null when the file is missing, and
 * checks that against an expected source's fingerprint; a single-slot semaphore admits one commit
 * at a time. SaveAsync writes a prepared output through a verified temporary file beside the
 * target, keeps a backup of the replaced file when asked, and leaves the file untouched when it
 * no longer holds the content the edit was based on.
 */
namespace EvdeRa.Editing;

using System.Security.Cryptography;

internal static class MprFileCommitter
{
    private const int FingerprintBufferSize = 65536;

    private static readonly SemaphoreSlim CommitGate = new(1, 1);

    internal static async Task<MprSaveResult> SaveAsync(MprEditOutput output, MprSaveOptions options, CancellationToken token, Action<MprSaveCheckpoint>? checkpoint)
    {
        var source = output.Source ?? output.Baseline;
        if (!output.CanWrite)
            return new(MprSaveState.NotCommitted, source.ActualPath ?? source.SourceIdentity, null, source, output, output.Diagnostics);
        var target = Path.GetFullPath(options.OutputPath ?? source.ActualPath
            ?? throw new ArgumentException("没有文件路径的源需要指定输出路径。", nameof(options)));
        var samePath = source.ActualPath is not null && target == Path.GetFullPath(source.ActualPath);
        // The file on disk must still be the save baseline; a new path must not exist yet unless
        // the caller names the content it may replace.
        var expected = options.OverwriteTarget ?? (samePath ? output.PersistenceBaseline : null);
        var saved = samePath ? source : source.AtPath(target, target);
        await CommitGate.WaitAsync(token).ConfigureAwait(false);
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (!Matches(await FingerprintAsync(target, token).ConfigureAwait(false), expected))
                return NotCommitted("MPR_SAVE_TARGET_CHANGED", "目标文件已不是编辑所依据的内容，未写入。");
            if (samePath && !output.HasChanges)
                return new(MprSaveState.Unchanged, target, null, saved, output, output.Diagnostics);
            await File.WriteAllBytesAsync(temp, output.ToArray(), token).ConfigureAwait(false);
            checkpoint?.Invoke(MprSaveCheckpoint.BeforeTempVerify);
            if (await FingerprintAsync(temp, token).ConfigureAwait(false) != source.ContentFingerprint)
                return NotCommitted("MPR_SAVE_VERIFY_FAILED", "临时文件内容与输出不一致，未写入。");
            checkpoint?.Invoke(MprSaveCheckpoint.BeforeCommit);
            string? backup = null;
            if (options.CreateBackup && File.Exists(target))
            {
                var folder = options.BackupDirectory ?? Path.GetDirectoryName(target)!;
                Directory.CreateDirectory(folder);
                backup = Path.Combine(folder, $"{Path.GetFileName(target)}.{DateTime.UtcNow:yyyyMMddHHmmssfff}.bak");
                File.Copy(target, backup);
            }
            File.Move(temp, target, true);
            checkpoint?.Invoke(MprSaveCheckpoint.AfterCommit);
            return new(MprSaveState.Committed, target, backup, saved, output, output.Diagnostics);
        }
        finally
        {
            File.Delete(temp);
            CommitGate.Release();
        }

        MprSaveResult NotCommitted(string code, string message) => new(MprSaveState.NotCommitted, target, null, source, output,
            [.. output.Diagnostics, MprEditSession.Error(code, message)]);
    }

    /// <summary>
    /// A null expected source means the file must be absent, so only a null fingerprint matches.
    /// </summary>
    private static bool Matches(string? fingerprint, MprSourceText? expected) => expected is null ? fingerprint is null : fingerprint == expected.ContentFingerprint;

    private static async Task<string?> FingerprintAsync(string path, CancellationToken token)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FingerprintBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var bytes = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
            return Convert.ToHexString(bytes);
        }
        catch (FileNotFoundException)
        {
            // A missing file yields null rather than an exception.
            return null;
        }
    }
}
