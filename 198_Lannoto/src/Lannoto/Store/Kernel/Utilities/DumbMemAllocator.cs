/*
 * Allocates a new array for every rental and hands it out under a NoLease, so nothing is pooled or
 * returned; only the rental count is tracked.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Factories;

namespace Lannoto.Store.Kernel.Utilities
{
    public class DumbMemAllocator<T> : IMemAllocator<T>
    {
        public DumbMemAllocator()
        {
        }

        public ILease<T[]> RentArray(int arraySize)
        {
            rentCount++;
            return new NoLease<T[]>(new T[arraySize]);
        }

        public IDictionary<string, object> GetDetailsAndStatistics()
        {
            return new Dictionary<string, object>
            {
                ["Type"] = GetType().Name + "<" + typeof(T).Name + ">",
                ["Rents"] = rentCount,
            };
        }

        private ulong rentCount = 0;
    }
}
