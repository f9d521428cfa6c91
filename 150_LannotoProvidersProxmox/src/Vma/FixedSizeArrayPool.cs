/*
 * Keeps a bounded stack of reusable arrays of one fixed length and counts rentals served from the
 * stack versus newly allocated, and returns kept versus dropped. Rent wraps each array in a lease
 * whose release calls Return. Return pushes the array back while fewer than Capacity are stored.
 */
using System.Collections.Generic;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox.Vma;

internal sealed class FixedSizeArrayPool<T>
{
    public sealed class DetailsAndStatistics
    {
        public ulong RentHitCount;
        public ulong RentMissCount;
        public ulong ReturnCount;
        public ulong ReturnOverflowCount;

        public IDictionary<string, object> ToDictionary() => new Dictionary<string, object>
        {
            { "Rent hits", RentHitCount },
            { "Rent misses", RentMissCount },
            { "Returns", ReturnCount },
            { "Return overflows", ReturnOverflowCount },
        };
    }

    public readonly int ArraySize;
    public readonly int Capacity;

    /// <summary>
    /// Rented arrays are not cleared, so a reused array still holds its previous contents.
    /// </summary>
    private readonly Stack<T[]> _pool;

    private DetailsAndStatistics _stats = new DetailsAndStatistics();

    public FixedSizeArrayPool(int arraySize, int capacity)
    {
        ArraySize = arraySize;
        Capacity = capacity;
        _pool = new Stack<T[]>(capacity);
    }

    public IReleasableLease<T[]> Rent()
    {
        T[] array;
        if (_pool.Count > 0)
        {
            array = _pool.Pop();
            _stats.RentHitCount++;
        }
        else
        {
            array = new T[ArraySize];
            _stats.RentMissCount++;
        }
        return ReleaseableLease.Create(array, Return);
    }

    private void Return(T[] array)
    {
        // Example: with Capacity 2 and three leases released, two arrays are pushed and the third
        // is left to the garbage collector.
        if (_pool.Count < Capacity)
        {
            _pool.Push(array);
            _stats.ReturnCount++;
        }
        else
            _stats.ReturnOverflowCount++;
    }

    /// <summary>
    /// The dictionary boxes the counters' current values, so it does not change as the pool keeps
    /// working.
    /// </summary>
    public IDictionary<string, object> GetDetailsAndStatistics() => _stats.ToDictionary();
}
