using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Utils;

namespace Lannoto.Providers.CoreStuff
{
    /// <summary>
    /// A lease on an instance that is given back by releasing (or disposing) the lease.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IReleasableLease<out T> : ILease<T>, IReleasable
    {
    }
}
