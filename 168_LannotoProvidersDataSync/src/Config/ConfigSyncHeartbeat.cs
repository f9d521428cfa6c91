/*
 * Runs configuration sync on a timer: Start subscribes an Rx timer whose ticks call the injected
 * sync's check-and-sync method, and Stop disposes that subscription to end the ticks.
 */
using System;
using System.Reactive.Linq;
using System.Reflection;
using Lannoto.Constants.ConfigSync;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.Logging;
 
namespace Lannoto.Providers.Data.Sync.Config
{
    public class ConfigSyncHeartbeat : IConfigSyncHeartbeat
    {
        private readonly ILogProvider logProvider;
        private readonly IConfigSync configSync;
        /// <summary>
        /// Holds the timer subscription from Start until Stop; null while not running.
        /// </summary>
        private IDisposable timer;

        public ConfigSyncHeartbeat(ILogProvider logProvider, IConfigSync configSync)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            if (configSync == null)
            {
                throw new ArgumentNullException(nameof(configSync));
            }
            
            this.logProvider = logProvider;
            this.configSync = configSync;
        }


        public void Start()
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Starting Heartbeat");
            // The first tick fires 30 seconds after Start, and later ticks come every
            // ConfigSyncHeartbeat milliseconds on the Rx default scheduler, not the caller's
            // thread.
            timer = Observable
                .Timer(TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(ConfigSyncConstants.ConfigSyncHeartbeat))
                .Subscribe(SyncConfiguration);
        }

        public void Stop()
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Stopping Heartbeat");
            // Stop can run before Start, or twice, without failing, because the field is cleared
            // after disposal.
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// count is the tick index that Rx passes, starting at 0, and is not used.
        /// </summary>
        private void SyncConfiguration(long count)
        {
            configSync.CheckAndSyncConfiguration();
        }

    }
}
