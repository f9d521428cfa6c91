/*
 * Pools arrays of one fixed length. A rental reuses a pooled array when one is available and
 * otherwise allocates a new one. The lease's return callback puts the array back until the pool
 * holds PoolSizeLimit arrays; after that, returned arrays are left to the garbage collector.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Factories;

namespace Lannoto.Store.Kernel.Utilities
{
    public class FixedSizePoolMemAllocator<T> : IMemAllocator<T>
    {
        public readonly int PoolSizeLimit;
        public readonly int ArraySize;

        public FixedSizePoolMemAllocator(int arraySize, int poolSizeLimit)
        {
            ArraySize = arraySize;
            PoolSizeLimit = poolSizeLimit;
        }

        public ILease<T[]> RentArray(int arraySize)
        {
            // Any other length throws instead of allocating.
            if (arraySize == ArraySize)
            {
                if (!pool.TryTake(out var buffer))
                {
                    buffer = new T[arraySize];
                    rentMissCount++;
                }
                else
                    rentHitCount++;
                // The lease invokes Return, which is the only path back into the pool; reused
                // arrays are handed out without being cleared.
                return Lease.Create(buffer, Return);
            }
            else
                throw new InvalidOperationException($"Array size is {arraySize}, but only {ArraySize} is supported");
        }

        private void Return(T[] rentedArray)
        {
            // With a limit of 0, every return counts as an overflow and nothing is pooled.
            if (pool.Count < PoolSizeLimit)
            {
                pool.Add(rentedArray);
                returnCount++;
            }
            else
                returnOverflowCount++;
        }

        public IDictionary<string, object> GetDetailsAndStatistics()
        {
            return new Dictionary<string, object>
            {
                ["Type"] = GetType().Name + "<" + typeof(T).Name + ">",
                ["Allocation size"] = ArraySize,
                ["Limit"] = PoolSizeLimit,
                ["Rent hits"] = rentHitCount,
                ["Rent misses"] = rentMissCount,
                ["Returns"] = returnCount,
                ["Return overflows"] = returnOverflowCount,
            };
        }

        private ConcurrentBag<T[]> pool = new ConcurrentBag<T[]>();
        private ulong rentHitCount = 0, rentMissCount = 0, returnCount = 0, returnOverflowCount = 0;
    }
}
