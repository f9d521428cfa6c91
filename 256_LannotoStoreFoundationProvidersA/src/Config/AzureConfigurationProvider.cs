/*
 * Base for the Azure settings: retry deadlines and delays, attempt limits, execution times and a
 * take count. The settings are filled by the subclass's Populate during construction. Public
 * setters let them be changed afterwards.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Config
{
    /// <summary>
    /// Holds the Azure provider settings; a subclass fills them in Populate, which runs when the
    /// provider is created.
    /// </summary>
    public abstract class AzureConfigurationProvider
    {
        /// <summary>
        /// Populate is a virtual call from the base constructor. It runs before the subclass
        /// constructor body, so anything that body sets is not yet available to Populate.
        /// </summary>
        protected AzureConfigurationProvider()
        {
            Populate();
        }

        public bool LogFileListEnabled { get; set; }
        public TimeSpan OptimisticConcurrencyRetryDeadline { get; set; }
        public int OptimisticConcurrencyRetryDelayMinMillis { get; set; }
        public int OptimisticConcurrencyRetryDelayMaxMillis { get; set; }
        public TimeSpan FileOperationRetryDeadline { get; set; }
        public int ShortRetryMaxAttempts { get; set; }
        public int LongRetryMaxAttempts { get; set; }
        public TimeSpan RetryMaximumExecutionTime { get; set; }
        public TimeSpan ShortMaximumExecutionTime { get; set; }
        public TimeSpan LongMaximumExecutionTime { get; set; }
        public int AuthenticationMaxAttempts { get; set; }
        public int TakeCount { get; set; }

        /// <summary>
        /// Must assign every setting it wants. An unassigned setting keeps its default: false,
        /// zero, or TimeSpan.Zero.
        /// </summary>
        protected abstract void Populate();
    }
}
