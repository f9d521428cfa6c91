/*
 * Overrides the base provider's Populate so that each configuration property on this partial class
 * takes its value from the application settings, copied one field at a time.
 */
namespace Lannoto.Store.Foundation.Providers.Azure.Config
{
  /// <summary>The azure app configuration provider.</summary>
  partial class AzureAppConfigurationProvider : AzureConfigurationProvider
  {
    /// <summary>The populate.</summary>
    protected override void Populate()
    {
      // The shared Default settings instance is fetched once, and every assignment below reads
      // from it.
      Properties.Settings settings = Properties.Settings.Default;

      LogFileListEnabled = settings.LogFileListEnabled;
      OptimisticConcurrencyRetryDeadline = settings.OptimisticConcurrencyRetryDeadline;
      // The minimum and maximum retry delays are copied exactly as stored, and this method does
      // not compare them.
      OptimisticConcurrencyRetryDelayMinMillis = settings.OptimisticConcurrencyRetryDelayMinMillis;
      OptimisticConcurrencyRetryDelayMaxMillis = settings.OptimisticConcurrencyRetryDelayMaxMillis;
      FileOperationRetryDeadline = settings.FileOperationRetryDeadline;
      ShortRetryMaxAttempts = settings.ShortRetryMaxAttempts;
      LongRetryMaxAttempts = settings.LongRetryMaxAttempts;
      RetryMaximumExecutionTime = settings.RetryMaximumExecutionTime;
      ShortMaximumExecutionTime = settings.ShortMaximumExecutionTime;
      LongMaximumExecutionTime = settings.LongMaximumExecutionTime;
      AuthenticationMaxAttempts = settings.AuthenticationMaxAttempts;
      TakeCount = settings.TakeCount;
    }
  }
}
