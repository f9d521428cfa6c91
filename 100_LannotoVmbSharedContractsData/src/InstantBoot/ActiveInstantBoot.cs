/*
 * Records one running instant boot. The source side holds the cluster, host, host type, names and
 * VM id. The target side holds the host id, name, address, token, OS type, VM name, restore paths
 * and datastore. It also holds the boot type, a list of error messages and the time of the last
 * update. Its only logic is creating an empty error list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Vmb.SharedContracts.Data.InstantBoot
{
    [DataContract]
    public class ActiveInstantBoot
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string OriginalClusterId { get; set; }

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

        [DataMember]
        public string RestoredMainRestorePath { get; set; }

        [DataMember]
        public string RestoredVhdRestorePath { get; set; }

        [DataMember]
        public string RestoredDatastoreName { get; set; }

        /// <summary>
        /// The error list starts empty so messages can be appended without a null check.
        /// </summary>
        public ActiveInstantBoot()
        {
            ErrorMessages = new List<ErrorMessage>();
        }

        [DataMember]
        public List<ErrorMessage> ErrorMessages { get; set; }

        [DataMember]
        public InstantBootType InstantBootType { get; set; }

        /// <summary>
        /// This class never sets it, so a new instance holds DateTime.MinValue until a caller
        /// assigns a value.
        /// </summary>
        [DataMember]
        public DateTime LastUpdated { get; set; }
    }
}
