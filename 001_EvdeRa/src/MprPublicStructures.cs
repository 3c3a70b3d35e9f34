/*
 * Collects .mpr file paths from a directory walk or an explicit list, recording each problem as an
 * issue instead of throwing. Both routes end in Create, which removes duplicates, sorts with the
 * platform path comparer and marks the selection complete only when no issue arose and no
 * cancellation was requested.
 */
using System.Text;

namespace EvdeRa;

internal readonly record struct MprEncodedRange(int ByteOffset, int ByteLength,
    Encoding Encoding)
{
    /// <summary>
    /// End is exclusive: an offset of 10 with a length of 5 gives 15.
    /// </summary>
    public int End => ByteOffset + ByteLength;
}

internal sealed record MprFileSelection(string[] Files, bool Complete,
    IReadOnlyList<MprFileSelectionIssue> Issues)
{
    /// <summary>
    /// Case-insensitive on Windows and ordinal elsewhere; it is used for both duplicate removal and
    /// sorting.
    /// </summary>
    internal static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    internal static MprFileSelection DirectoryFiles(string directory, bool recursive,
        CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var issues = new List<MprFileSelectionIssue>();
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(directory));
        // Cancellation ends the walk without throwing, and Create then reports the partial result
        // as incomplete.
        while (pending.Count > 0 && !token.IsCancellationRequested)
        {
            var current = pending.Pop();
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(current))
                {
                    if (token.IsCancellationRequested) break;
                    // A failure reading one entry's attributes abandons the rest of that directory
                    // and is recorded against the directory.
                    var attributes = File.GetAttributes(entry);
                    if (attributes.HasFlag(FileAttributes.Directory))
                    {
                        // Without recursion, subdirectories are skipped with no issue; with
                        // recursion, linked subdirectories are not followed and are reported
                        // instead.
                        if (!recursive) continue;
                        if (attributes.HasFlag(FileAttributes.ReparsePoint))
                        {
                            issues.Add(new("MPR_BATCH_DIRECTORY_LINK", entry,
                                "未跟随目录链接，枚举范围不完整。"));
                            continue;
                        }
                        pending.Push(entry);
                    }
                    else if (Path.GetExtension(entry).Equals(".mpr",
                        StringComparison.OrdinalIgnoreCase)) files.Add(entry);
                }
            }
            catch (Exception exception) when (exception is
                IOException or UnauthorizedAccessException)
            {
                // The other pending directories are still walked after one fails.
                issues.Add(new("MPR_BATCH_ENUMERATION_FAILED", current, exception.Message));
            }
        }
        return Create(files, issues, token);
    }

    internal static MprFileSelection ExplicitFiles(IEnumerable<string> input,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(input);
        var files = new List<string>();
        var issues = new List<MprFileSelectionIssue>();
        try
        {
            foreach (var file in input)
            {
                if (token.IsCancellationRequested) break;
                try
                {
                    ArgumentException.ThrowIfNullOrWhiteSpace(file);
                    if (!Path.GetExtension(file).Equals(".mpr",
                        StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("文件集合只接受 .mpr 文件。");
                    // Paths are made absolute but are not checked for existence; a blank or
                    // non-.mpr entry becomes an issue, and the remaining entries continue.
                    files.Add(Path.GetFullPath(file));
                }
                catch (Exception exception) when (exception is ArgumentException
                    or NotSupportedException or IOException)
                {
                    issues.Add(new("MPR_BATCH_PATH_INVALID", file ?? "", exception.Message));
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            // A failure while enumerating the input itself stops collection but keeps the paths
            // gathered so far, and the issue gets an empty path.
            issues.Add(new("MPR_BATCH_ENUMERATION_FAILED", "", exception.Message));
        }
        return Create(files, issues, token);
    }

    /// <summary>
    /// Distinct keeps the first of any paths equal under the comparer, so on Windows "C:\a.mpr" and
    /// "c:\A.mpr" collapse to one.
    /// </summary>
    private static MprFileSelection Create(IEnumerable<string> files,
        List<MprFileSelectionIssue> issues, CancellationToken token) =>
        new([.. files.Distinct(PathComparer).OrderBy(path => path, PathComparer)],
            issues.Count == 0 && !token.IsCancellationRequested, issues.AsReadOnly());
}

internal sealed record MprFileSelectionIssue(string Code, string Path, string Message);
