/*
 * Rents T arrays of a requested size as leases and reports allocator statistics.
 */
using Lannoto.Common.Tracing.Factories;
using System.Collections.Generic;
namespace Lannoto.Store.Kernel
{
    public interface IMemAllocator<out T>
    {
        ILease<T[]> RentArray(int arraySize);
        IDictionary<string, object> GetDetailsAndStatistics();
    }
}
