using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Config
{
    /// <summary>
    /// Retry deadlines of the Azure provider, read from the application settings.
    /// </summary>
    public interface IAzureConfigurationProvider
    {
        TimeSpan OptimisticConcurrencyRetryDeadline { get; }
        TimeSpan FileOperationRetryDeadline { get; }
    }
}
