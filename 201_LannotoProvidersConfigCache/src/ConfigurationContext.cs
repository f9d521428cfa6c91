/*
 * Hands out a configuration unit of work from a factory while holding a reader/writer lock, then
 * releases both on Dispose. CreateUnitOfWork must come before Dispose, since Dispose releases the
 * lock kind it recorded and returns that unit to the factory.
 */
namespace Lannoto.Providers.Config.Cache
{
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Cache;
    using Lannoto.Contracts.Interfaces.Database;
    using System;
    using System.Threading;

    public class ConfigurationContext : IContext<IConfigurationUow>
    {
        private readonly IBasicFactory<IConfigurationUow> factory;
        private bool readOnly;
        /// <summary>
        /// Static, so every context shares it: read units can overlap, while a write unit waits for
        /// and excludes all others.
        /// </summary>
        private static readonly ReaderWriterLock Rwlock = new ReaderWriterLock();
        private IConfigurationUow configurationUow;

        public ConfigurationContext(IBasicFactory<IConfigurationUow> factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");

            this.factory = factory;
        }

        public IConfigurationUow CreateUnitOfWork(bool readOnly = true)
        {
            if (readOnly)
            {
                Rwlock.AcquireReaderLock(Timeout.Infinite);
            }
            else
            {
                Rwlock.AcquireWriterLock(Timeout.Infinite);
            }

            // Recorded so that Dispose releases the matching reader or writer lock.
            this.readOnly = readOnly;

            configurationUow = this.factory.Create();

            return configurationUow;
        }

        public void Dispose()
        {
            if (readOnly)
            {
                Rwlock.ReleaseReaderLock();
            }
            else
            {
                Rwlock.ReleaseWriterLock();
            }

            factory.Release(configurationUow);
        }
    }
}
