/*
 * Guards restores against running out of space. The three restore overloads can each be bypassed
 * by the FreeSpaceOverride parameter or by an override file under the profile folder. Otherwise
 * they get the free space of a VMware datastore, a Proxmox storage or a chosen directory and pass
 * it to the core check. The core check throws when the non-excluded files would not fit with a
 * fixed margin. The Proxmox storage overload first also checks that its temp directory can hold
 * the largest file.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using StringUtilities = Lannoto.Base.Utilities.String.StringUtilities;

namespace Lannoto.Providers.Controllers.Helpers
{
    internal static class FreeSpaceHelper
    {
        #region Public API

        public static void CheckFreeSpace(long availableFreeSpace, IEnumerable<BackupFile> files)
        {
            long totalOriginalSize = files.Where(file => !file.Excluded).Sum(file => file.OriginalSize);
            // Requires the summed original sizes of non-excluded files plus a fixed 16106127360
            // bytes; for example, 100 GiB of files needs 115 GiB free, and an empty or fully
            // excluded list still needs the margin.
            long requiredSpace = totalOriginalSize + 16106127360L;

            Tracer.Debug("Free space info", new Dictionary<string, object>
            {
                {"Free space", PrettyBytes(availableFreeSpace)},
                {"Total original size", PrettyBytes(totalOriginalSize)},
                {"Required size", PrettyBytes(requiredSpace)}
            }, typeof(FreeSpaceHelper));

            if (availableFreeSpace < requiredSpace)
            {
                Tracer.Error("Insufficient free space", typeof(FreeSpaceHelper));
                // The message is the code followed by the required and available sizes, joined
                // with the |^| separator.
                throw new System.Exception("ALTERR_FREESPACEHELPER_001" + "|^|" + StringUtilities.ConvertToSizeString(requiredSpace) + "|^|" + StringUtilities.ConvertToSizeString(availableFreeSpace));
            }
        }

        #region VMWare restore

        public static void CheckFreeSpace(IProviderFactory providerFactory, RestoreParameters restoreParameters, IEnumerable<BackupFile> files)
        {
            // Either the parameter or the mere presence of the override file skips the check
            // entirely.
            if (restoreParameters.FreeSpaceOverride ||
                FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                Tracer.Info("Skipped free space check", typeof(FreeSpaceHelper));
                return;
            }

            Tracer.Info("Getting free space on datastore", typeof(FreeSpaceHelper));
            // Free space is looked up for the host and datastore named in the restore parameters.
            var availableFreeSpace = providerFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(restoreParameters.RestoreToHost, restoreParameters.DataStoreName);
            CheckFreeSpace(availableFreeSpace, files);
        }

        #endregion VMWare restore

        #region Proxmox restore

        public static void CheckFreeSpace(IProviderFactory providerFactory, IRestoreOpera proxmoxOperation, RestoreParameters restoreParameters, IEnumerable<BackupFile> files)
        {
            if (restoreParameters.FreeSpaceOverride ||
                FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                Tracer.Info("Skipped free space check", typeof(FreeSpaceHelper));
                return;
            }

            var (tempDir, stat) = proxmoxOperation.GetTempDirectoryInfo(System.Threading.CancellationToken.None);
            // Only the largest non-excluded file must fit, plus 1073741824 bytes; Max throws
            // InvalidOperationException when no file is left after exclusion.
            long requiredTempDirectorySize = files.Where(file => !file.Excluded).Max(file => file.OriginalSize) + 1073741824L;
            Tracer.Trace("Free space for temp directory", new Dictionary<string, object>
            {
                {"Temp dir", tempDir},
                {"Temp dir Info", stat},
                {"Max disk size", PrettyBytes(requiredTempDirectorySize - 1073741824L)},
                {"Required size", PrettyBytes(requiredTempDirectorySize)}
            }, typeof(FreeSpaceHelper));

            // The temp directory is checked before the storage, so a temp shortage reports a
            // ProxmoxException naming the directory and both sizes instead of the generic error.
            if (requiredTempDirectorySize > stat.AvailableSize)
            {
                throw new ProxmoxException(ProxmoxException.Codes.NoFreeSpace, new[]
                {
                    tempDir,
                    StringUtilities.ConvertToSizeString(requiredTempDirectorySize),
                    StringUtilities.ConvertToSizeString(stat.AvailableSize)
                });
            }

            Tracer.Trace("Checking storage", typeof(FreeSpaceHelper));
            var availableFreeSpace = proxmoxOperation.GetStorageFreeSpace();
            CheckFreeSpace(availableFreeSpace, files);
        }

        public static void CheckFreeSpace(IProviderFactory providerFactory, IRestoreOpera proxmoxOperation, string selectedDestinationPath, RestoreParameters restoreParameters, IEnumerable<BackupFile> files)
        {
            if (restoreParameters.FreeSpaceOverride ||
                FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                Tracer.Info("Skipped free space check", typeof(FreeSpaceHelper));
                return;
            }

            Tracer.Info("Getting free space on path: " + selectedDestinationPath, typeof(FreeSpaceHelper));
            // Unlike the other Proxmox overload, no temp directory check is made here.
            var availableFreeSpace = proxmoxOperation.GetDirectoryInfo(selectedDestinationPath, System.Threading.CancellationToken.None).AvailableSize;
            CheckFreeSpace(availableFreeSpace, files);
        }

        #endregion Proxmox restore

        #endregion Public API

        #region Helpers

        static string PrettyBytes(long byteQuantity)
        {
            // Pads both renderings to fixed widths so the values line up in the traced dictionary.
            return ByteQuantityFormatter.ApplyTabular($"{byteQuantity,14:D} {byteQuantity,11:?iB}");
        }

        #endregion Helpers
    }
}
