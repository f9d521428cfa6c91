/*
 * Holds the state of one running instant boot as a serializable record. It pairs the source
 * cluster, host and virtual machine with the host and virtual machine the boot was restored onto,
 * and adds restore paths, collected errors, the boot type and the last update time. Its only
 * behaviour is to start with an empty error list.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.InstantBoot
{
    /// <summary>
    /// Only members marked with DataMember are serialized by the data contract serializer, so a
    /// property added without that attribute is dropped when the object is sent or stored.
    /// </summary>
    [DataContract]
    public class ActiveInstantBoot
    {
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// The Original members describe the source the boot was taken from.
        /// </summary>
        [DataMember]
        public string OriginalClusterId { get; set; }
        [DataMember]
        public string OriginalHostId { get; set; }
        [DataMember]
        public HostType OriginalHostType { get; set; }
        [DataMember]
        public string OriginalHostName { get; set; }
        /// <summary>
        /// Only used for desktop Uri / domain name etc.
        /// May be NULL, just check and print as needed.
        /// </summary>
        [DataMember]
        public string OriginalHostLabel { get; set; }
        [DataMember]
        public string OriginalVmSystemId { get; set; }
        [DataMember]
        public string OriginalVirtualMachineName { get; set; }

        /// <summary>
        /// The Restored members describe the target host and virtual machine the boot runs on.
        /// </summary>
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

        [DataMember]
        public List<ErrorMessage> ErrorMessages { get; set; }

        [DataMember]
        public InstantBootType InstantBootType { get; set; }
        [DataMember]
        public string VmBackupFolder { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        public ActiveInstantBoot()
        {
            // The data contract serializer does not run this constructor when deserializing, so a
            // received object whose payload omits ErrorMessages has that list set to null rather
            // than empty.
            ErrorMessages = new List<ErrorMessage>();
        }
    }
}
