/*
 * ActiveInstantBoot is a serializable record of one instant boot in progress. It pairs where the
 * VM came from (cluster, host, host type, VM id and name) with where it now runs (host, address,
 * OS type, VM name, restore paths and datastore). It also carries accumulated errors, the boot
 * type, the backup folder and a last-update time.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.DataBehaviors;
using Lannoto.Contracts.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Messages = Lannoto.Contracts.Data.Messages;

namespace Lannoto.Contracts.Data.InstantBoot
{
    [DataContract]
    public class ActiveInstantBoot
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string OriginalClusterId { get; set; }

        /// <summary>
        /// The Original* fields describe the source side. They are kept apart from the Restored*
        /// fields so that both locations stay known while the boot is active.
        /// </summary>
        [DataMember]
        public string OriginalHostId { get; set; }
        [DataMember]
        public HostType OriginalHostType { get; set; }

        [DataMember]
        public string OriginalHostName { get; set; }

        [DataMember]
        public string OriginalHostLabel { get; set; }

        [DataMember]
        public string OriginalVmSystemId { get; set; }

        [DataMember]
        public string OriginalVirtualMachineName { get; set; }

        [DataMember]
        public string RestoredHostId { get; set; }

        [DataMember]
        public string RestoredHostName { get; set; }

        [DataMember]
        public string RestoredHostAddress { get; set; }

        [DataMember]
        public string RestoredHostAuthToken { get; set; }

        [DataMember]
        public HostOperatingSystemType RestoredHostOsType { get; set; }

        [DataMember]
        public string RestoredVirtualMachineName { get; set; }

        /// <summary>
        /// The main and VHD restore paths are stored separately, as they are in
        /// RestoreParameters.MainRestorePath and VhdRestorePath.
        /// </summary>
        [DataMember]
        public string RestoredMainRestorePath { get; set; }

        [DataMember]
        public string RestoredVhdRestorePath { get; set; }

        [DataMember]
        public string RestoredDatastoreName { get; set; }

        [DataMember]
        public List<Messages.ErrorMessage> ErrorMessages { get; set; }

        [DataMember]
        public InstantBootType InstantBootType { get; set; }

        [DataMember]
        public string VmBackupFolder { get; set; }

        /// <summary>
        /// No DateTimeKind is enforced here, so callers must agree on whether this value is UTC or
        /// local time.
        /// </summary>
        [DataMember]
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Only ErrorMessages is initialized, so errors can be appended at once. The serializer
        /// skips this constructor, so a payload without the list leaves it null.
        /// </summary>
        public ActiveInstantBoot()
        {
            this.ErrorMessages = new List<Messages.ErrorMessage>();
        }
    }
}
