using Lannoto.Common.Tracing.Factories;
using Lannoto.Store.Contracts.Interfaces;

using System;

namespace Lannoto.Providers.CoreStuff
{
    /// <summary>
    /// Same as ReleasableLease, only the release action takes an additional couple of parameters:
    /// a) this instance's instance
    /// b) this instance's conditional value (true if you called SetSuccessful on it)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class ConditionalLease<T> : IConditionalLease<T>
    {
        /// <summary>
        /// Runs once at most; Dispose clears it after the first call.
        /// </summary>
        private Action<T, bool> _conditioanalPredicate;

        public ConditionalLease(T instance, Action<T, bool> conditionalPredicate)
        {
            Instance = instance;
            _conditioanalPredicate = conditionalPredicate;
        }

        public T Instance { get; private set; }
        /// <summary>
        /// Starts false, so a lease disposed without SetSuccessful reports failure to the release
        /// action.
        /// </summary>
        public bool ConditionalValue { get; set; }

        public void Dispose()
        {
            // Receives the instance and whether SetSuccessful or a direct set made the lease
            // successful.
            _conditioanalPredicate?.Invoke(Instance, ConditionalValue);
            _conditioanalPredicate = null;
        }

        public void SetSuccessful()
        {
            ConditionalValue = true;
        }
    }

    public static class ConditionalLease
    {
        public static ConditionalLease<T> Create<T>(T instance, Action<T, bool> conditionalRelease)
        {
            return new ConditionalLease<T>(instance, conditionalRelease);
        }
    }
}
