using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Record of one completed sandbox restore. DeleteAt and Deleted track when the sandbox expires
    /// and whether it has been removed.
    /// </summary>
    [DataContract]
    public class SuccessfulSandboxRestore : IIdentifiable
    {
        /// <summary>
        /// Unique ID for each successful sandbox restore reminder record.
        /// </summary>
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public DateTime SandboxRestoreTime { get; set; }

        [DataMember]
        public string RestoredVirtualMachineName { get; set; }

        [DataMember]
        public string RestoredVirtualMachineSystemId { get; set; }

        /// <summary>
        /// Stores a known host to restore to Id
        /// Will have a value if sandbox restore was to a known host
        /// May be null if restored to an unconfigured host
        /// </summary>
        [DataMember]
        public string RestoreToHostId { get; set; }

        [DataMember]
        public string RestoreToUnconfiguredHostAddress { get; set; }

        /// <summary>
        /// May be null if not restored to an unconfigured host
        /// Represents an unconfigured hosts authentication token used for communication back to the host
        /// </summary>
        [DataMember]
        public string RestoreToUnconfiguredHostAuthToken { get; set; }

        /// <summary>
        /// DateTime is a value type, so an unset DeleteAt reads as DateTime.MinValue, not null.
        /// </summary>
        [DataMember]
        public DateTime DeleteAt { get; set; }

        [DataMember]
        public bool Deleted { get; set; }

        /// <summary>
        /// A list of files that were restored to the sandbox.
        /// Once the sandbox entry is expired, they will be cleared
        /// so as not to be restored again.
        /// </summary>
        [DataMember]
        public List<SuccessfulSandboxRestoreFile> Files { get; set; }

        /// <summary>
        /// Files starts empty. Deserialization skips this constructor, so Files is still null when
        /// the member is missing from the payload.
        /// </summary>
        public SuccessfulSandboxRestore()
        {
            Files = new List<SuccessfulSandboxRestoreFile>();
        }
    }
}
