/*
 * Restores files into a temporary working folder and then compresses that folder. PreOperations
 * runs the base setup, then derives two sibling paths under the chosen restore location from the
 * machine name and the local version timestamp, redirects the restore location to the "-Working"
 * path and creates it. The inherited restore then writes there. PostOperations zips the working
 * folder into the second path and, on success, starts deleting the working folder without waiting
 * for it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Common;
using Lannoto.Common.Utils.IO;
using LongPaths = Lannoto.WindowsAgent.Common.LongPaths;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    /// <summary>
    /// For handling File Level Restore operations locally.
    /// Differs from FlrController in restoring into a working folder and zipping that folder in PostOperations.
    /// </summary>
    public class FlrZipController : FlrController
    {
        private string tempWorkingFolder;

        private string zipFolderPath;

        public FlrZipController(Guid jobId, FileRestoreParameters restoreParameters, IDataTransfer dataTransferProvider, IStore storeProvider,
            IHyperOperations hyperOperations, IDiskContents diskContentsProvider, ITimeStamps timeStampsProvider, IFolderPaths folderPaths,
            INtfsParser ntfsParser, ITraceSource logger, CancellationToken cancellationToken)
            : base(jobId, restoreParameters, dataTransferProvider, storeProvider, hyperOperations, diskContentsProvider, timeStampsProvider,
                folderPaths, ntfsParser, logger, cancellationToken)
        {
        }

        protected override void PreOperations()
        {
            base.PreOperations();

            var timeStamp = restoreParameters.VersionTimestamp.ToLocalTime();

            // For machine PC1 and location D:\Restore this gives
            // D:\Restore\PC1-<timestamp>-Working and D:\Restore\PC1-<timestamp>, using the same
            // timestamp for both.
            tempWorkingFolder = Path.Combine(restoreParameters.RestoreLocation.Path, backupResultToRestore.MachineName + "-" +
                                                                                     timeStampsProvider.GetPlainTimestampString(timeStamp) + "-Working");
            zipFolderPath = Path.Combine(restoreParameters.RestoreLocation.Path, backupResultToRestore.MachineName + "-" +
                                                                          timeStampsProvider.GetPlainTimestampString(timeStamp));

            // This overwrites the shared restore parameters, so later steps restore into the
            // working folder; both paths above must be built first because they read the original
            // location.
            restoreParameters.RestoreLocation.Path = tempWorkingFolder;
            Directory.CreateDirectory(LongPaths.Fix(restoreParameters.RestoreLocation.Path));
        }

        protected override void PostOperations()
        {
            if (Utilities.ZipFolder(tempWorkingFolder, zipFolderPath))
            {
                Logger.Info("Zipping completed, deleting older folder", this);

                // Deletion is fire-and-forget, so PostOperations returns before it finishes and
                // any exception it throws is not observed here.
                Task.Run(() =>
                {
                    Utilities.DeleteFilesAndFolders(LongPaths.Fix(tempWorkingFolder));
                });
            }
            else
            {
                Logger.Warn("Unable to Zip folder " + zipFolderPath + ", leaving working folder behind", this);
            }
        }
    }
}
