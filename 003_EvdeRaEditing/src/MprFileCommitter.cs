/*
 * Hashes a file's bytes to an uppercase hex SHA-256 string, or null when the file is missing, and
 * checks that against an expected source's fingerprint; a single-slot semaphore admits one commit
 * at a time.
 */
namespace EvdeRa.Editing;

using System.Security.Cryptography;

internal static class MprFileCommitter
{
    private const int FingerprintBufferSize = 65536;

    private static readonly SemaphoreSlim CommitGate = new(1, 1);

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
