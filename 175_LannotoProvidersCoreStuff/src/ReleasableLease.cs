/*
 * Pairs a leased instance with the action that gives it back, and the static helpers build leases
 * whose action releases or disposes the instance itself.
 */
using System;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Utils;

namespace Lannoto.Providers.CoreStuff
{
    /// <summary>
    /// Represents a wrapped around an instance which is explicitly leased (for instance, by a factory).
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class ReleasableLease<T> : Releasable, IReleasableLease<T>
    {
        private readonly T _instance;
        private Action<T> _onRelease;
        public ReleasableLease(T instance, Action<T> onRelease) => (_instance, _onRelease) = (instance, onRelease);
        public T Instance => _instance;
        public override void Release()
        {
            // The action is cleared before it runs, so a second Release does nothing, even if the
            // first call's action threw.
            var action = _onRelease;
            _onRelease = null;
            action?.Invoke(_instance);
        }
    }

    public static class ReleaseableLease
    {
        public static ReleasableLease<T> Create<T>(T instance, Action<T> onRelease) => new ReleasableLease<T>(instance, onRelease);
        /// <summary>
        /// The lambda ignores its argument and calls the captured instance, which is the same
        /// object.
        /// </summary>
        public static ReleasableLease<T> CreateForReleasable<T>(T instance) where T: IReleasable => new ReleasableLease<T>(instance, _ => instance.Release());
        public static ReleasableLease<T> CreateForDisposable<T>(T instance) where T: IDisposable => new ReleasableLease<T>(instance, _ => instance.Dispose());
    }
}
