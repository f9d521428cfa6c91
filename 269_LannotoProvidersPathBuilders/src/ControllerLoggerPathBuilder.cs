/*
 * Builds the full path of a per-job controller log file inside the operation controller logs
 * folder under the profile's log folder parent. The file name is assembled from the job timestamp,
 * the operation type, an "i" marker for interim continuous backups, an optional virtual machine
 * fragment, the first four characters of the job ID and a result text. The timestamp formatter and
 * the profile folder source are injected, and the constructor requires both.
 */
using System;
using System.IO;

using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;

namespace Lannoto.Providers.PathBuilders
{
    public class ControllerLoggerPathBuilder : IControllerLoggerPathBuilder
    {
        private readonly IPathTimestampProvider pathTimestampProvider;
        private readonly IProfileFolderProvider profileFolderProvider;

        public ControllerLoggerPathBuilder(IPathTimestampProvider pathTimestampProvider,
            IProfileFolderProvider profileFolderProvider)
        {
            if (pathTimestampProvider == null)
                throw new ArgumentNullException("pathTimestampProvider");
            if (profileFolderProvider == null)
                throw new ArgumentNullException("profileFolderProvider");

            this.pathTimestampProvider = pathTimestampProvider;
            this.profileFolderProvider = profileFolderProvider;
        }

        /// <summary>
        /// Preconditions: job.ID must hold at least four characters, and for VMware or Hyper-V
        /// virtual machine jobs VirtualMachineSystemId must too, or Substring throws.
        /// </summary>
        public string GetControllerLoggerFilePath(Job job, DateTime timestamp, string operationResultOverride)
        {
            // A non-null override wins, even an empty string; otherwise a missing OperationResult
            // and an Unknown result both produce the text of BaseResult.Unknown.
            var operationResult = operationResultOverride
                ?? ((job.OperationResult != null && job.OperationResult.JobResult != Vmb.SharedContracts.Data.Controllers.BaseResult.Unknown) ? job.OperationResult?.JobResult.ToString() : Vmb.SharedContracts.Data.Controllers.BaseResult.Unknown.ToString());
            var continuousLogString = string.Empty;

            // The "as" cast yields null for any other result type, so only backup results of type
            // Interim add the "i" marker.
            var backupOperation = job.OperationResult as BackupOperationResult;
            if(backupOperation != null && backupOperation.BackupType == CdpBackupType.Interim){
                continuousLogString = "i";//incremental continuous log
            }
            
            if (!string.IsNullOrEmpty(job.VmName))
            {
                // Names longer than 24 characters are cut to their first 24; shorter names are
                // kept whole.
                var shortenVmName = job.VmName.Length > 24 ? job.VmName.Substring(0, 24) : job.VmName;

                var vmSystemIdPortion = "_";
                // Jobs whose entity is not a virtual machine keep a single "_" separator here.
                if (job.Entity != null && job.Entity.EntityType == Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine)
                {
                    switch(job.HostType)
                    {
                        case HostType.VmWare:
                            // For a system id "abcd1234", VMware gives "_abcd_", Hyper-V gives
                            // "_1234_", and any other host type embeds the whole id.
                            vmSystemIdPortion = "_" + job.VirtualMachineSystemId.Substring(0, 4) + "_";
                            break;
                        case HostType.HyperV:
                            vmSystemIdPortion = "_" + job.VirtualMachineSystemId.Substring(job.VirtualMachineSystemId.Length - 4) + "_";
                            break;
                        default:
                            vmSystemIdPortion = "_" + job.VirtualMachineSystemId + "_";
                            break;
                    }
                }

                // GetDateTimeExtension returns "-yyyy-MM-dd HH-mm-ss", so Substring(1) drops the
                // leading dash, giving e.g. "2015-03-12 09-00-27".
                var pathName = pathTimestampProvider.GetDateTimeExtension(timestamp).Substring(1);

                pathName = pathName + "_" + job.JobType.OperationType + continuousLogString + vmSystemIdPortion +        //2015-03-12 09-00-27_BACKUP_VMNAME_
                           Lannoto.Base.IO.Paths.SanitizeVmNameForPath(shortenVmName) + "_"; 
                                                                //2015-03-12 09-00-27_BACKUP_VMNAME_
                pathName = pathName + job.ID.Substring(0, 4) + "_" + operationResult + ".log"; 
                //2015-03-12 09-00-27_BACKUP_VMNAME_job     _result.log
                //2019-07-16 14-19-14_GetInProgressInfo.ReplicaVolume_5b73_CannotReturnAvailableReplicaFreeSpace.log

                return Paths.Combine(Path.Combine(profileFolderProvider.LogFolderParent, FileAndFolderNames.OperationControllerLogs), pathName); //full pathName
            }
            else
            {
                // Without a VM name the name has no VM fragment, e.g. "2015-03-12
                // 09-00-27_BACKUP_5b73_Unknown.log".
                var pathName = pathTimestampProvider.GetDateTimeExtension(timestamp).Substring(1); //2015-03-12 09-00-27

                pathName = pathName + "_" + job.JobType.OperationType + continuousLogString + "_";                               //2015-03-12 09-00-27_BACKUP_
                pathName = pathName + job.ID.Substring(0, 4) + "_" + operationResult + ".log";
                //2015-03-12 09-00-27_BACKUP_ job     _result.log

                return Paths.Combine(Path.Combine(profileFolderProvider.LogFolderParent, FileAndFolderNames.OperationControllerLogs), pathName); //full pathName
            }
        }
    }
}
