/*
 * Produces read-only lists backed by immutable arrays, avoiding copies where possible.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace EvdeRa;

internal static class MprSnapshotList
{
    internal static IReadOnlyList<T> ToSnapshotList<T>(this IEnumerable<T> source)
    {
        if (source is IReadOnlyList<T> { Count: 0 }) return [];
        if (source is IReadOnlyList<T> { Count: > 0 } list && list is ImmutableArray<T>) return list;
        return FromOwnedArray(source.ToArray());
    }

    /// <summary>
    /// The array is wrapped without copying, so callers must not change it afterwards.
    /// </summary>
    internal static IReadOnlyList<T> FromOwnedArray<T>(T[] items) =>
        items.Length == 0 ? [] : (IReadOnlyList<T>)ImmutableCollectionsMarshal.AsImmutableArray(items);
}
