/*
 * Tracks how much of the configured instance and segment limits one geometry run has used. It
 * refuses any reservation that would go past a limit and checks for cancellation on every
 * reservation.
 */
namespace EvdeRa;
internal sealed class MprGeometryExecution
{
    private readonly MprGeometryOptions _options;
    private int _instances, _segments, _previewSegments;
    public MprGeometryExecution(MprGeometryOptions options, CancellationToken cancellationToken) { _options = options; CancellationToken = cancellationToken; }
    public CancellationToken CancellationToken { get; }
    public (int Instances,int Segments,int PreviewSegments) UsedBudget => (_instances,_segments,_previewSegments);
    public int RemainingInstances => _options.MaxFeatureInstances - _instances;
    public int RemainingPreviewSegments => _options.MaxPathSegments - _previewSegments;
    /// <summary>
    /// Segments and preview segments are counted separately, but both are capped by the same
    /// MaxPathSegments limit.
    /// </summary>
    public bool ReserveInstances(int count)=>Reserve(ref _instances,count,_options.MaxFeatureInstances); public bool ReserveSegments(int count)=>Reserve(ref _segments,count,_options.MaxPathSegments); public bool ReservePreviewSegments(int count)=>Reserve(ref _previewSegments,count,_options.MaxPathSegments);
    /// <summary>
    /// A negative count, or one larger than what remains, returns false and leaves used unchanged;
    /// for example, limit 10, used 8 and count 3 fails. Cancellation throws before anything is
    /// counted, even for a count of zero.
    /// </summary>
    private bool Reserve(ref int used,int count,int limit){CancellationToken.ThrowIfCancellationRequested(); if(count<0||count>limit-used) return false; used+=count; return true;}
}
