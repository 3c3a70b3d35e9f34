/*
 * Entry points that load source text from a path, a byte buffer or a stream, parse it into a
 * lossless syntax tree and bind that tree into a document. Every read goes through MprSourceReader
 * with an identity and the optional encoding. Path reads default the identity to the full path,
 * while buffer and stream reads require an identity that must match any identity given in the
 * options. Rebind reuses an existing syntax tree under another runtime context without rereading
 * or reparsing.
 */
using System.Text;
using EvdeRa.Binding;
using EvdeRa.Syntax;

namespace EvdeRa;

public static class MprFile
{
    public static MprDocument Read(string path, MprReadOptions? options = null) =>
        Parse(ReadSource(path, options), options?.RuntimeContext);

    /// <summary>
    /// The token covers both the file read and parsing.
    /// </summary>
    public static async Task<MprDocument> ReadAsync(string path, MprReadOptions? options = null,
        CancellationToken cancellationToken = default) =>
        Parse(await ReadSourceAsync(path, options, cancellationToken).ConfigureAwait(false),
            options?.RuntimeContext, cancellationToken);

    public static MprDocument Read(ReadOnlyMemory<byte> bytes, string sourceIdentity,
        MprReadOptions? options = null) =>
        Parse(ReadSource(bytes, sourceIdentity, options), options?.RuntimeContext);

    public static async Task<MprDocument> ReadAsync(Stream stream, string sourceIdentity,
        MprReadOptions? options = null, CancellationToken cancellationToken = default) =>
        Parse(await ReadSourceAsync(stream, sourceIdentity, options, cancellationToken)
            .ConfigureAwait(false), options?.RuntimeContext, cancellationToken);

    public static MprDocument Rebind(MprDocument document, MprRuntimeContext runtimeContext,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(runtimeContext);
        return new MprDocumentBinder().Bind(document.Syntax, runtimeContext, cancellationToken);
    }

    public static MprSourceText ReadSource(string path, MprReadOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Relative paths resolve against the current directory; a SourceIdentity in the options
        // replaces the full path but must still not be blank.
        var fullPath = Path.GetFullPath(path);
        var identity = options?.SourceIdentity ?? fullPath;
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        // The whole file is read into memory before decoding.
        return MprSourceReader.Read(fullPath, identity, File.ReadAllBytes(fullPath), options?.Encoding);
    }

    // An explicit SourceIdentity that disagrees with the argument is
    // rejected rather than reconciled.
    public static MprSourceText ReadSource(ReadOnlyMemory<byte> bytes,
        string sourceIdentity, MprReadOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceIdentity);
        ValidateExplicitIdentity(sourceIdentity, options);
        // ToArray copies the bytes, so the caller may reuse its buffer afterwards.
        return MprSourceReader.Read(null, sourceIdentity, bytes.ToArray(), options?.Encoding);
    }

    /// <summary>
    /// Decoding comes from the caller instead of from read options, and no options identity is
    /// checked.
    /// </summary>
    public static MprSourceText RestoreSource(ReadOnlyMemory<byte> bytes,
        string sourceIdentity, MprSourceDecoding decoding)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceIdentity);
        return MprSourceReader.Restore(null, sourceIdentity, bytes.ToArray(), decoding, null, true);
    }

    public static async Task<MprSourceText> ReadSourceAsync(string path,
        MprReadOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var actualPath = Path.GetFullPath(path);
        var identity = options?.SourceIdentity ?? actualPath;
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        var bytes = await File.ReadAllBytesAsync(actualPath, cancellationToken).ConfigureAwait(false);
        // A cancellation that lands just as the read completes still stops decoding.
        cancellationToken.ThrowIfCancellationRequested();
        return MprSourceReader.Read(actualPath, identity, bytes, options?.Encoding);
    }

    public static async Task<MprSourceText> ReadSourceAsync(Stream stream, string sourceIdentity,
        MprReadOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceIdentity);
        ValidateExplicitIdentity(sourceIdentity, options);
        // Readability is checked before copying. The stream is read from its current position to
        // the end into memory and is not disposed here.
        if (!stream.CanRead) throw new ArgumentException("Stream 必须可读。", nameof(stream));

        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return MprSourceReader.Read(null, sourceIdentity, buffer.ToArray(), options?.Encoding);
    }

    /// <summary>
    /// Source is parsed to syntax first and then bound. Cancellation is checked before parsing and
    /// again after binding, so a late cancellation does not return a document.
    /// </summary>
    public static MprDocument Parse(MprSourceText source, MprRuntimeContext? runtimeContext = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        var syntax = new MprLosslessSyntaxParser().Parse(source, cancellationToken);
        var document = new MprDocumentBinder().Bind(syntax, runtimeContext, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return document;
    }

    /// <summary>
    /// Null options, or options with no identity, pass. Otherwise the comparison is ordinal, so
    /// "a.mpr" and "A.mpr" do not match.
    /// </summary>
    private static void ValidateExplicitIdentity(string sourceIdentity, MprReadOptions? options)
    {
        var explicitIdentity = options?.SourceIdentity;
        if (explicitIdentity is not null && explicitIdentity != sourceIdentity)
            throw new ArgumentException("显式来源标识与读取选项中的来源标识不一致。", nameof(options));
    }
}

/// <summary>
/// Any property left null is passed on as null, meaning no identity override, no forced encoding
/// and no runtime context for binding.
/// </summary>
public sealed class MprReadOptions
{
    public string? SourceIdentity { get; init; }
    public Encoding? Encoding { get; init; }
    public MprRuntimeContext? RuntimeContext { get; init; }
}
