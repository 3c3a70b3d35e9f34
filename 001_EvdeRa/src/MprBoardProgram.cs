/*
 * Reads a selected machine program file and, if its name follows the side-numbered pattern,
 * searches the same folder for the matching file for the other side of the panel. It then combines
 * the documents that were read into a board program. TryIdentifyFile splits a name into a pair key
 * and a side. LoadForFileAsync applies it to the selected file and to every file in that
 * directory, reads each chosen path, and records pairing warnings through Problem. FromDocuments
 * checks the two sides before the private constructor derives the pair status and two SHA-256
 * fingerprints. The selected file's document is returned apart from the program, so when pairing
 * is skipped it is still returned, or null if it could not be read.
 */
using System.Security.Cryptography;
using System.Text;

namespace EvdeRa;

/// <summary>
/// SelectedDocument is the entry at index 0, which is null when that read failed. Program is null
/// when pairing was ambiguous or undiscoverable, or when no side document was read.
/// </summary>
public sealed record MprProgramLoadResult(
  MprDocument SelectedDocument,
  MprBoardProgram Program,
  IReadOnlyList<MprLoadedFile> Files,
  IReadOnlyList<MprDiagnostic> Diagnostics);

/// <summary>
/// A file whose side cannot be taken from its name is read with SelectedReadOptions rather than a
/// per-side setting.
/// </summary>
public sealed class MprBoardReadOptions {
  public MprReadOptions FrontReadOptions { get; init; }
  public MprReadOptions BackReadOptions { get; init; }
  public MprReadOptions SelectedReadOptions { get; init; }
  public MprBoardArrangement Arrangement { get; init; }
}

public sealed class MprBoardProgram {
  private MprBoardProgram(
    MprDocument front,
    MprDocument back,
    MprBoardArrangement arrangement) {
    Front = front;
    Back = back;
    Arrangement = arrangement;
    // The default arm means front is null and back is present, because FromDocuments rejects the
    // case where both are null.
    PairStatus = (front, back) switch {
      ({ }, { }) => MprBoardPairStatus.Complete,
      ({ }, null) => MprBoardPairStatus.FrontOnly,
      _ => MprBoardPairStatus.BackOnly
    };
    // Id covers only the two source identities, while SnapshotId also covers snapshots and
    // arrangement, so two programs over the same sources share Id but differ in SnapshotId when
    // either of those differs.
    Id = Fingerprint(
      front?.Id.Value, back?.Id.Value);
    SnapshotId = Fingerprint(
      front?.SnapshotId.ToString(),
      back?.SnapshotId.ToString(),
      arrangement.ToString());
  }

  public string Id { get; }
  public string SnapshotId { get; }
  public MprDocument Front { get; }
  public MprDocument Back { get; }
  public MprBoardPairStatus PairStatus { get; }
  public MprBoardArrangement Arrangement { get; }

  public static MprBoardProgram FromDocuments(
    MprDocument front = null,
    MprDocument back = null,
    MprBoardArrangement arrangement =
      MprBoardArrangement.Unspecified) {
    if (front is null && back is null) {
      throw new ArgumentException("至少需要一面已读文档。");
    }
    // Sides are compared by document identity, not file name, so the same document cannot fill
    // both sides.
    if (front is not null && back is not null && front.Id == back.Id) {
      throw new ArgumentException(
        "两面必须有不同来源身份，不能用相同文件名代替上传对象身份。");
    }
    // IsDefined rejects integers cast to the enum that match no declared member.
    if (!Enum.IsDefined(arrangement)) {
      throw new ArgumentOutOfRangeException(nameof(arrangement));
    }
    return new MprBoardProgram(front, back, arrangement);
  }

  /// <summary>
  /// A name matches when the extension is .mpr in any case and the stem ends in a side digit (1
  /// front, 2 back) plus three ASCII digits; the key drops the side digit, so panel1007.mpr gives
  /// key panel007 and side Front, and panel2007.mpr gives panel007 and Back.
  /// </summary>
  public static bool TryIdentifyFile(
    string path,
    out string pairKey,
    out MprBoardSide side) {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    string stem = Path.GetFileNameWithoutExtension(path);
    // Both out values are set before any return, so a false result leaves an empty key and Front.
    pairKey = string.Empty;
    side = MprBoardSide.Front;
    if (!string.Equals(
          Path.GetExtension(path), ".mpr", StringComparison.OrdinalIgnoreCase)
        || stem.Length < 4) {
      return false;
    }
    char side_character = stem[^4];
    if ((side_character != '1' && side_character != '2')
        || stem[^3..].Any(character => character is < '0' or > '9')) {
      return false;
    }
    pairKey = stem[..^4] + stem[^3..];
    side = side_character == '1'
      ? MprBoardSide.Front
      : MprBoardSide.Back;
    return true;
  }

  public static async Task<MprProgramLoadResult> LoadForFileAsync(
    string path,
    MprBoardReadOptions options = null,
    CancellationToken cancellationToken = default) {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    cancellationToken.ThrowIfCancellationRequested();
    // The full path makes GetDirectoryName return a real folder even when a bare relative file
    // name is passed.
    string full_path = Path.GetFullPath(path);
    MprBoardReadOptions settings = options ?? new();
    bool identified = TryIdentifyFile(
      full_path, out string pair_key, out MprBoardSide selected_side);
    var diagnostics = new List<MprDiagnostic>();
    // The selected file always goes first and stays at index 0, which the result uses for
    // SelectedDocument; its side is null when the name did not match.
    var paths = new List<(string Path, MprBoardSide? Side)> {
      (full_path, identified ? selected_side : null)
    };
    bool ambiguous = false;
    if (identified) {
      StringComparer comparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
      try {
        var matches = new List<(string Path, MprBoardSide Side)>();
        // The listing includes the selected file itself, so matches always contains it as well.
        foreach (string candidate in Directory.EnumerateFiles(
          Path.GetDirectoryName(full_path))) {
          cancellationToken.ThrowIfCancellationRequested();
          if (TryIdentifyFile(
              candidate, out string candidate_key, out MprBoardSide side)
            && comparer.Equals(pair_key, candidate_key)) {
            matches.Add((candidate, side));
          }
        }
        // On a case-sensitive system, panel1007.mpr and panel1007.MPR both yield key panel007 and
        // side Front, so the pair is ambiguous and no other file is read.
        ambiguous = matches.GroupBy(item => item.Side).Any(
          group => group.Count() > 1);
        if (ambiguous) {
          diagnostics.Add(Problem(
            "MPR_PAIRING_AMBIGUOUS",
            "同目录存在多个同面候选，未选择另一份程序。"));
        } else {
          // Only other-side matches are added because the selected file is already in paths.
          paths.AddRange(matches
            .Where(item => item.Side != selected_side)
            .Select(item => (item.Path, (MprBoardSide?)item.Side)));
        }
      } catch (Exception error) when (error is IOException or
        UnauthorizedAccessException) {
        // A folder that cannot be listed is treated as ambiguous, so no program is built even if
        // the selected file reads.
        ambiguous = true;
        diagnostics.Add(Problem(
          "MPR_PAIRING_DISCOVERY_FAILED",
          "无法枚举所在目录，配对状态未确认。"));
      }
    } else {
      // The file is still read with SelectedReadOptions, but its null side matches neither Front
      // nor Back, so Program stays null.
      diagnostics.Add(Problem(
        "MPR_PAIRING_NAME_UNMATCHED",
        "文件面别未知，保留独立文档，不建立双面关系。"));
    }

    var files = new List<MprLoadedFile>();
    foreach ((string item_path, MprBoardSide? item_side) in paths) {
      MprReadOptions read_options = item_side switch {
        MprBoardSide.Front => settings.FrontReadOptions,
        MprBoardSide.Back => settings.BackReadOptions,
        _ => settings.SelectedReadOptions
      };
      // Only access and decoding failures are caught; the file keeps an entry with a null document
      // and the same diagnostic, and other exceptions propagate.
      try {
        MprDocument document = await MprFile.ReadAsync(
          item_path, read_options, cancellationToken).ConfigureAwait(false);
        files.Add(new MprLoadedFile(
          item_path, item_side, document, Array.Empty<MprDiagnostic>()));
      } catch (Exception error) when (error is IOException or
        UnauthorizedAccessException or DecoderFallbackException) {
        var diagnostic = Problem(
          "MPR_PAIRING_READ_FAILED", "文件访问或解码失败，未生成文档。");
        files.Add(new MprLoadedFile(
          item_path,
          item_side,
          null,
          new[] { diagnostic }.AsReadOnly()));
        diagnostics.Add(diagnostic);
      }
    }
    // A failed read leaves that side's document null, so a front-only or back-only program
    // results.
    MprDocument front = files.FirstOrDefault(
      item => item.Side == MprBoardSide.Front)?.Document;
    MprDocument back = files.FirstOrDefault(
      item => item.Side == MprBoardSide.Back)?.Document;
    MprBoardProgram program = !ambiguous && (front is not null || back is not null)
      ? FromDocuments(front, back, settings.Arrangement)
      : null;
    // This is checked again after all reads so that a cancellation arriving late ends the call
    // instead of returning a result.
    cancellationToken.ThrowIfCancellationRequested();
    return new MprProgramLoadResult(
      files[0].Document, program, files.AsReadOnly(), diagnostics.AsReadOnly());
  }

  /// <summary>
  /// Every pairing diagnostic is a warning at the pairing stage.
  /// </summary>
  private static MprDiagnostic Problem(string code, string message) {
    return new MprDiagnostic(
      code,
      MprDiagnosticSeverity.Warning,
      MprDiagnosticStage.Pairing,
      message);
  }

  /// <summary>
  /// Each value is written as a presence flag followed by a length-prefixed UTF-8 string, so null
  /// differs from empty and ("ab","c") differs from ("a","bc"); the bytes are hashed and returned
  /// as uppercase hex.
  /// </summary>
  private static string Fingerprint(params string[] values) {
    using var stream = new MemoryStream();
    // leaveOpen keeps the stream usable after the writer's dispose flushes it.
    using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
      foreach (string value in values) {
        writer.Write(value is not null);
        if (value is not null) {
          writer.Write(value);
        }
      }
    }
    // GetBuffer can be longer than the data written, so only Length bytes are hashed.
    return Convert.ToHexString(
      SHA256.HashData(stream.GetBuffer().AsSpan(0, (int)stream.Length)));
  }
}
