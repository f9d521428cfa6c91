/*
 * Groups restore steps shared by Hyper-V restores. First the destination path of each backed-up
 * file is worked out, then post-restore work runs over the restored file list and substitutions.
 * The 2016 members take a file-mapping list instead of substitutions. They finish by importing
 * through an IHyperVRestoreImport that reports the new name and guid.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Contracts.Interfaces.HyperV
{
    public interface IHyperVSharedRestoreOperations
    {
        string GetDestFile(RestoreParameters restoreParams, SortedList<string, string> substitutions, string fileOnBackupDrive, string theoreticalDestFile, string newGuid, string defaultGuid);

        /// <summary>
        /// Same as the overload above, with an extra flag for alternate snapshot renaming.
        /// </summary>
        string GetDestFile(RestoreParameters restoreParams, SortedList<string, string> substitutions, string fileOnBackupDrive, string theoreticalDestFile, string newGuid, string defaultGuid, bool alternateSnapshotRenaming);

        /// <summary>
        /// Takes the 2016 file-mapping list in place of the restore parameters' substitutions list.
        /// </summary>
        string GetDestFile2016(RestoreParameters restoreParams, SortedList<string, string> restoreFilesMappings2016, string fileOnBackupDrive, string theoreticalDestFile);

        void PostRestoreMethods(string newGuid, string pVssMetadata, RestoreParameters pRestoreParameters, List<string> pRestoredFileList, SortedList<string, string> substitutions, IVssRestoreProvider pVssRestoreProvider, out Exception postRestoreError, out Exception postRestoreWarning);

        /// <summary>
        /// Same as the overload above, with an added flag for disk header substitutions. As in that
        /// overload, an error and a warning come back through the two out parameters.
        /// </summary>
        void PostRestoreMethods(string newGuid, string pVssMetadata, RestoreParameters pRestoreParameters, List<string> pRestoredFileList, SortedList<string, string> substitutions, IVssRestoreProvider pVssRestoreProvider, bool performDiskHeaderSubsitutions, out Exception postRestoreError, out Exception postRestoreWarning);

        /// <summary>
        /// Imports through the given IHyperVRestoreImport and returns the resulting name and guid
        /// through out parameters.
        /// </summary>
        void PostRestoreOperations2016(IHyperVRestoreImport hyperVRestoreImportProvider, SortedList<string, string> restoreFilesMappings2016, RestoreParameters restoreParametersUsed, out string name, out string guid);
    }
}
