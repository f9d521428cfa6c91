/*
 * Factories hand out leases, and each lease exposes an instance and can be disposed.
 */
namespace Lannoto.Common.Tracing.Factories
{

    public interface IFactory<out T>
    {
        ILease<T> Create();
    }

    public interface ILease<out T> : System.IDisposable
    {
        T Instance { get; }
    }

}
