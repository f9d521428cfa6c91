/*
 * Builds a configuration from the application's stored settings. The constructor copies each
 * setting into the inherited properties, fills zero parallelism values with defaults and checks
 * the retention count, so an invalid setting makes construction throw.
 */
using Lannoto.Store.Ground.Providers.Properties;

namespace Lannoto.Store.Ground.Providers
{
    public class AppConfigurationProvider : ConfigurationProvider
    {
        public AppConfigurationProvider()
        {
            // Populate must run first, because Resolve only replaces a parallelism of exactly
            // zero; for example, a stored DegreeOfParallelism of 0 becomes the processor-based
            // default.
            Populate();
            Resolve();
            Validate(); 
        }

        private void Populate()
        {
            var settings = Settings.Default;
            
            // Plugins Section
            FileLockShortTimeout = settings.FileLockShortTimeout;
            BufferDegreeOfParallelism = settings.BufferDegreeOfParallelism;
            DegreeOfParallelism = settings.DegreeOfParallelism;
            CompressionAlgorithm = settings.CompressionAlgorithm;
            FileLockLongTimeout = settings.FileLockLongTimeout;
            OverrideWriteRetries = settings.OverrideWriteRetries;
            OverrideWriteThrough = settings.OverrideWriteThrough;
            ExpandOnWriteStreamIncrement = settings.ExpandOnWriteStreamIncrement;
            ExpandOnWriteStreamMargin = settings.ExpandOnWriteStreamMargin;
            LinkMasterAcceptExistingBlocks = settings.LinkMasterAcceptExistingBlocks;
            RestoreExpandFileLimit = settings.RestoreExpandFileLimit;
            MaxNumberOfTimestampedFilesToKeep = settings.MaxNumberOfTimestampedFilesToKeep;
            MaximumCorruptedBlocks = settings.MaximumCorruptedBlocks;
		}
    }
}
