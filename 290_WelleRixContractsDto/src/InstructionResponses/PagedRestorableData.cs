/*
 * Paged record of one virtual machine's restorable backups: identity, location and status come
 * from RestorableDataBase, and this class adds version days and a more-versions flag.
 */
using System;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class PagedRestorableData : RestorableDataBase
    {
        public PagedRestorableData()
        {
            // The name starts as an empty string and both lists start empty, so a new instance has
            // no null name or lists.
            VirtualMachineName = "";
            VersionDays = new List<DateTime>();
            VersionDetails = new List<RestorableDataVersionDetails>();
        }

        [DataMember]
        public List<DateTime> VersionDays { get; set; }

        [DataMember]
        public bool HasMoreVersions { get; set; }

        /// <summary>
        /// Copies every base field and both paged fields into a new instance; the two lists are
        /// shared by reference, so adding a day to the clone's VersionDays also adds it to the
        /// original's.
        /// </summary>
        public PagedRestorableData Clone()
        {
            return new PagedRestorableData()
            {
                ClusterId = this.ClusterId,
                HostId = this.HostId,
                HostType = this.HostType,
                VirtualMachineSystemId = this.VirtualMachineSystemId,
                VirtualMachineName = this.VirtualMachineName,
                HostName = this.HostName,
                BackupLocationId = this.BackupLocationId,
                BackupFolderPath = this.BackupFolderPath,
                EcHash = this.EcHash,
                LatestBackupResult = this.LatestBackupResult,
                RestoreStatus = this.RestoreStatus,
                VersionDetails = this.VersionDetails,
                VersionDays = this.VersionDays,
                HasMoreVersions = this.HasMoreVersions
            };
        }
    }
}
