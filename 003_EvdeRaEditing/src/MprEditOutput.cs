/*
 * Captures one edit session's result as a fixed object: the constructor takes identity, revision,
 * runtime context and persistence baseline from the owning session and converts the changes and
 * diagnostics with MprSnapshotList.ToSnapshotList. Source may be null, in which case CanWrite is
 * false and the byte, parse and write members throw InvalidOperationException.
 */
using System.Buffers;

namespace EvdeRa.Editing;

public sealed class MprEditOutput
{
    private readonly MprRuntimeContext _context;

    internal MprEditOutput(
        MprEditSession owner,
        long revision,
        MprSourceText baseline,
        MprSourceText source,
        IEnumerable<MprEditChange> changes,
        IEnumerable<MprDiagnostic> diagnostics)
    {
        Owner = owner.Identity;
        Revision = revision;
        Baseline = baseline;
        Source = source;
        _context = owner.RuntimeContext;
        // PersistenceBaseline, not Baseline, is what HasChanges compares against, so the two
        // baselines may hold different content.
        PersistenceBaseline = owner.PersistenceBaseline;
        Changes = MprSnapshotList.ToSnapshotList(changes);
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics);
    }

    internal object Owner { get; }
    internal long Revision { get; }
    internal MprSourceText Baseline { get; }
    internal MprSourceText PersistenceBaseline { get; }
    /// <summary>
    /// ToArray and WriteToAsync both read through this property, so each throws when Source is
    /// null.
    /// </summary>
    internal ReadOnlyMemory<byte> FileContent => (Source ?? throw new InvalidOperationException("没有可写的源输出。")).UnsafeMemory;

    public string BaselineFingerprint => Baseline.ContentFingerprint;

    public bool CanWrite => Source is not null;

    public MprSourceText? Source { get; }

    /// <summary>
    /// 最终输出字节是否不同于形成此输出所依据的同一 edit session。
    /// </summary>
    public bool HasChanges => Source is not null && !string.Equals(
        Source.ContentFingerprint,
        PersistenceBaseline.ContentFingerprint,
        StringComparison.Ordinal);

    public IReadOnlyList<MprEditChange> Changes { get; }

    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }

    public byte[] ToArray() => FileContent.ToArray();

    /// <summary>
    /// Parsing uses the runtime context captured from the session at construction.
    /// </summary>
    public MprDocument Parse(CancellationToken cancellationToken = default)
        => MprFile.Parse(Source ?? throw new InvalidOperationException("没有可解析的源输出。"), _context, cancellationToken);

    public async Task WriteToAsync(Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
        {
            throw new ArgumentException("输出流不可写。", nameof(destination));
        }

        // The bytes are copied once by ToArray and written in a single call, and the stream is
        // neither flushed nor disposed here.
        await destination.WriteAsync(ToArray(), cancellationToken).ConfigureAwait(false);
    }
}
