/*
 * Holds a flat record of one instant boot (its IDs, host, virtual machine, in-progress flags,
 * progress and error details) as a data contract for serialization. It has no logic or validation;
 * every property is a plain settable value.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    /// <summary>
    /// Data contracts are opt-in, so a new property missing DataMember will not be serialized.
    /// </summary>
    [DataContract]
    public class ActiveInstantBootBrief
    {

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public Vmb.SharedContracts.Data.Config.HostType HostType { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// Status is a raw int with no range check, so any value the sender sets passes through
        /// unchanged.
        /// </summary>
        [DataMember]
        public int Status { get; set; }

        /// <summary>
        /// EndingSession, Discarding and MakingLive are independent flags, and nothing here stops
        /// several being true at once.
        /// </summary>
        [DataMember]
        public bool EndingSession { get; set; }

        [DataMember]
        public bool Discarding { get; set; }

        [DataMember]
        public bool MakingLive { get; set; }

        [DataMember]
        public bool HasProgress { get; set; }

        [DataMember]
        public string CurrentJobId { get; set; }

        [DataMember]
        public string ProgressText { get; set; }

        [DataMember]
        public bool RequestProcessed { get; set; }

        [DataMember]
        public int InstantBootType { get; set; }

        [DataMember]
        public string RestoredVhdRestorePath { get; set; }

        [DataMember]
        public string RestoredDatastoreName { get; set; }

        [DataMember]
        public bool HasError { get; set; }

        /// <summary>
        /// The error text; HasError and this can be set independently.
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Ignore is only carried; this class never reads or acts on it.
        /// </summary>
        [DataMember]
        public bool Ignore { get; set; }
    }
}
