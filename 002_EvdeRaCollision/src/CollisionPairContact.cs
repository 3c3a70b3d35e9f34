/*
 * Pairs a computed contact with the indices of the two bodies involved.
 */
namespace EvdeRa.Collision;

public sealed record CollisionPairContact(int FirstIndex, int SecondIndex, CollisionContact Contact);
