/*
 * Routes each rental by exact array size: sizes registered at construction go to their own
 * fixed-size pool, and every other size goes to the fallback allocator. Counters record both
 * outcomes, and the statistics nest the details of each bucket and of the fallback.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Factories;

namespace Lannoto.Store.Kernel.Utilities
{
    public class DiscreteSizePoolMemAllocator<T> : IMemAllocator<T>
    {
        public DiscreteSizePoolMemAllocator(IMemAllocator<T> fallbackAllocator, IEnumerable<(int arraySize, int poolSizeLimit)> bucketSizes)
        {
            // Dictionary.Add throws on a repeated array size, so each size may be listed only
            // once.
            foreach (var size in bucketSizes)
                buckets.Add(size.arraySize, new FixedSizePoolMemAllocator<T>(size.arraySize, size.poolSizeLimit));
            this.fallbackAllocator = fallbackAllocator;
        }

        public DiscreteSizePoolMemAllocator(IMemAllocator<T> fallbackAllocator, params (int arraySize, int poolSizeLimit)[] bucketSizes) :
            this(fallbackAllocator, (IEnumerable<(int arraySize, int poolSizeLimit)>)bucketSizes)
        { }

        public ILease<T[]> RentArray(int arraySize)
        {
            // Only an exact size match uses a pool; for example, asking for 1000 when the buckets
            // hold 1024 goes to the fallback.
            if (buckets.TryGetValue(arraySize, out var bucket))
            {
                rentCount++;
                return bucket.RentArray(arraySize);
            }
            else
            {
                fallbackCount++;
                return fallbackAllocator.RentArray(arraySize);
            }
        }

        public IDictionary<string, object> GetDetailsAndStatistics()
        {
            var dict = new Dictionary<string, object>
            {
                ["Type"] = GetType().Name + "<" + typeof(T).Name + ">",
                ["Rents"] = rentCount,
                ["Fallbacks"] = fallbackCount,
            };
            // Each bucket's own statistics are nested under a label built from its array size.
            foreach (var kv in buckets)
                dict.Add("Bucket " + StringUtilities.FormatBytesAsHumanReadable((long)kv.Key), kv.Value.GetDetailsAndStatistics());
            dict.Add("Fallback", fallbackAllocator.GetDetailsAndStatistics());
            return dict;
        }

        private readonly IMemAllocator<T> fallbackAllocator;
        private Dictionary<int, FixedSizePoolMemAllocator<T>> buckets = new Dictionary<int, FixedSizePoolMemAllocator<T>>();
        private ulong rentCount = 0, fallbackCount = 0;
    }
}
