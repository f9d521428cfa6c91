/*
 * Carries a flat summary of one active instant boot across a serialization boundary. It holds the
 * cluster, host and virtual machine it involves, a numeric status and boot type, boolean flags,
 * progress text, the restore location and any error. It has no logic, and every property is a
 * plain settable value.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// Under DataContract, serialization is opt-in, so only members marked DataMember are written
    /// and read; a new property without the attribute would be dropped.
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
        public HostType HostType { get; set; }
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
        /// Kept as a raw int, like InstantBootType, so nothing checks it against named values; both
        /// ends must agree on the codes.
        /// </summary>
        [DataMember]
        public int Status { get; set; }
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
        [DataMember]
        public string ErrorMessage { get; set; }
        [DataMember]
        public bool Ignore { get; set; }
    }
}
