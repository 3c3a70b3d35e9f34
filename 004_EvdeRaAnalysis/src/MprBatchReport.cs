/*
 * Holds the outcome of a batch run: per-item results, progress snapshots and one final report. The
 * report copies its items and issues into read-only arrays once, then derives totals from them on
 * each call.
 */
namespace EvdeRa.Analysis;

public record MprBatchItemResult(
	int Index,
	MprBatchOperation Operation,
	MprBatchItemState State,
	IReadOnlyList<MprBatchFileResult> Files,
	IReadOnlyList<MprAnalysisReport> Reports,
	IReadOnlyList<MprBatchIssue> Issues);

public sealed record MprBatchProgress(
	int FinishedItems,
	int DiscoveredItems,
	MprBatchItemResult Item);

public sealed class MprBatchReport {
	internal MprBatchReport(
		MprBatchOperation operation,
		bool enumerationComplete,
		bool cancelled,
		IEnumerable<MprBatchItemResult> items,
		IEnumerable<MprBatchIssue> issues) {
		Operation = operation;
		EnumerationComplete = enumerationComplete;
		Cancelled = cancelled;
		// The sequences are enumerated once and copied here, so later changes to the caller's
		// collections don't reach the report.
		Items = Array.AsReadOnly(items.ToArray());
		Issues = Array.AsReadOnly(issues.ToArray());
	}

	public MprBatchOperation Operation { get; }
	public bool EnumerationComplete { get; }
	public bool Cancelled { get; }
	public IReadOnlyList<MprBatchItemResult> Items { get; }
	public IReadOnlyList<MprBatchIssue> Issues { get; }
	/// <summary>
	/// Recomputed on every access by summing each item's file count.
	/// </summary>
	public int DiscoveredFiles { get { return Items.Sum(item => item.Files.Count); } }

	/// <summary>
	/// Returns zero when no item has that state.
	/// </summary>
	public int Count(MprBatchItemState state) { return Items.Count(item => item.State == state); }
}
