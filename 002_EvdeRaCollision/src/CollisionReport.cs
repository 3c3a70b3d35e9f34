/*
 * Captures the outcome of a collision run: the internal constructor copies the invalid indices and
 * contacts into read-only arrays, sorting contacts by first, then second, index.
 */
namespace EvdeRa.Collision;

public sealed class CollisionReport
{
    internal CollisionReport(
        bool limitReached, int pairTests, IEnumerable<int> invalid,
        IEnumerable<CollisionPairContact> contacts)
    {
        LimitReached = limitReached;
        PairTests = pairTests;
        InvalidBodies = Array.AsReadOnly(invalid.ToArray());
        // LINQ ordering is stable, so equal index pairs keep input order.
        Contacts = Array.AsReadOnly(contacts.OrderBy(pair => pair.FirstIndex)
                .ThenBy(pair => pair.SecondIndex)
                .ToArray());
    }

    public bool LimitReached { get; }
    public int PairTests { get; }
    public IReadOnlyList<int> InvalidBodies { get; }
    public IReadOnlyList<CollisionPairContact> Contacts { get; }
}
