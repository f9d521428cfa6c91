/*
 * Decides whether a restore target has room for a set of backup files, and throws when it does
 * not. The provider-based overload first checks two opt-out switches. It then asks the vSphere
 * environment for the datastore's free space and passes that to the byte-count overload. The
 * byte-count overload sums the non-excluded files, adds a fixed margin and compares the result
 * with the free space.
 */
namespace Lannoto.Providers.ControllersV7.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    using Lannoto.Base.IO;
    using Lannoto.Base.Utilities.String;
    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.Jobs.OperationParameters;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Resources.Strings;

    internal static class FreeSpaceHelper
    {
        public static void CheckFreeSpace(long availableFreeSpace, IEnumerable<BackupFile> files, ILogProvider logger)
        {
            logger.Trace(null, MethodInfo.GetCurrentMethod(), string.Format("Free space          = {0,15} ({1})", availableFreeSpace, availableFreeSpace.FormatBytesAsHumanReadable()));

            // Excluded files do not count; an empty set sums to zero, so the requirement is then
            // just the margin.
            long totalOriginalSize = files.Where(file => !file.Excluded).Sum(file => file.OriginalSize);

            logger.Trace(null, MethodInfo.GetCurrentMethod(), string.Format("Total original size = {0,15} ({1})", totalOriginalSize, totalOriginalSize.FormatBytesAsHumanReadable()));

            // Fixed margin of 5120 MiB (5,368,709,120 bytes); for example, 10 GiB of files gives a
            // required size of 15 GiB.
            const long overhead = 5120L * 1024 * 1024;
            totalOriginalSize += overhead;

            logger.Trace(null, MethodInfo.GetCurrentMethod(), string.Format("Required size       = {0,15} ({1})", totalOriginalSize, totalOriginalSize.FormatBytesAsHumanReadable()));

            // Equal values pass; only free space strictly below the requirement fails.
            if (availableFreeSpace < totalOriginalSize)
            {
                logger.Trace(null, MethodInfo.GetCurrentMethod(), "Insufficient free space");

                // The message is a resource key followed by the required and available sizes,
                // separated by |^|.
                throw new Exception("ALTERR_FREESPACEHELPER_001|^|" + totalOriginalSize.ConvertToSizeString() + "|^|" + availableFreeSpace.ConvertToSizeString());
            }
        }

        public static void CheckFreeSpace(IProviderFactory providerFactory, RestoreParameters restoreParameters, IEnumerable<BackupFile> files, ILogProvider logger)
        {
            // The check is skipped when the restore parameters request it, or when the override
            // marker file exists under the profile's override folder parent.
            if (!restoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                logger.Trace(null, MethodInfo.GetCurrentMethod(), "Getting free space on datastore");
                CheckFreeSpace(providerFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(restoreParameters.RestoreToHost, restoreParameters.DataStoreName), files, logger);
            }
            else
            {
                logger.Trace(null, MethodInfo.GetCurrentMethod(), "Skipped free space check");
            }
        }
    }
}
