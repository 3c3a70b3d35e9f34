namespace EvdeRa.Collision;

/// <summary>A collision participant plus an optional group index.</summary>
public sealed record CollisionBody(Solid Solid, int GroupIndex = -1);
