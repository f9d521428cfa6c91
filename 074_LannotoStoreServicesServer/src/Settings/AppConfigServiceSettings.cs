/*
 * Fills a ServiceSettings from the application configuration through Properties.Settings.Default.
 * Values missing from the config file fall back to the declared defaults: for example,
 * OperationInactivityLimit is ten minutes and LongCallTimeout is thirty seconds. The parameterless
 * constructor copies only these values and leaves LogsFolder and ConfigFolder null. The
 * profile-path constructor runs it first, then sets both folders.
 */
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Services.Server.Settings
{
    internal class AppConfigServiceSettings : ServiceSettings
    {
        #region Ctor

        public AppConfigServiceSettings()
        {
            Populate();
        }

        /// <summary>
        /// The configuration database and the logs live in the store service's profile folder.
        /// </summary>
        public AppConfigServiceSettings(IProfilePathProvider profilePathProvider) : this()
        {
            ConfigFolder = profilePathProvider.ProfileFolder;
            LogsFolder = Path.Combine(profilePathProvider.ProfileFolder, "Logs");
        }

        #endregion Ctor

        #region Private

        private void Populate()
        {
            var settings = Properties.Settings.Default;

            OperationInactivityLimit = settings.OperationInactivityLimit;
            LongCallTimeout = settings.LongCallTimeout;

            // The configured int widens to the long property without loss. The default is
            // 20000000.
            DedupSvc_MaxRealmTrackBlocks = settings.DedupSvc_MaxRealmTrackBlocks;
            DedupSvc_PruneInterval = settings.DedupSvc_PruneInterval;
            DedupSvc_WaitToForRebuildStateTimeout = settings.DedupSvc_WaitToForRebuildStateTimeout;
            DedupSvc_DisableDedupServiceErrorDetection = settings.DedupSvc_DisableDedupServiceErrorDetection;

            DedupSvcDirect_UntrackByFreeSpaceMaxBatch = settings.DedupSvcDirect_UntrackByFreeSpaceMaxBatch;

            Clock_Leeway = settings.Clock_Leeway;
        }

        #endregion Private
    }
}
