/*
 * Declares opening a service connection and running a callback on the typed proxy.
 */
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Contracts.Interfaces.Proxy
{
    public interface IProxyHelper<out T>
    {
        /// <summary>
        /// By default the timeout is Medium and error logging is kept.
        /// </summary>
        void OpenConnection(IServiceConnectionDetails connectionDetails, OpenConnectionDelegate<T> doWork, string channelFactoryGuid = null, ServiceTimeoutType timeoutType = ServiceTimeoutType.Medium, bool skipErrorLogging = false);
    }

    /// <summary>
    /// Contravariant in T, so a handler written for a base proxy type also accepts a derived one.
    /// </summary>
    public delegate void OpenConnectionDelegate<in T> (T proxy);
}
