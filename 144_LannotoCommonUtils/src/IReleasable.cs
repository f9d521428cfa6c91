using System;

namespace Lannoto.Common.Utils
{
    /// <summary>
    /// Supports explicitly releasing (disposing) of the instance.
    /// This is in addition to other means of disposing of an instance for example IDisposable.
    /// </summary>
    /// <remarks>
    /// For example, in a Dependency Injection scenario, the IoC container usually releases all instances it allocates,
    /// but this interface allows releasing instances allocated elsewhere.
    ///
    /// It should be possible to call Release even after already disposed of by other means, without throwing an exception.
    /// </remarks>
    public interface IReleasable : IDisposable
    {
        /// <summary>
        /// Releases this instance if allowed. Otherwise, it has no effect.
        /// </summary>
        void Release();
    }
}
