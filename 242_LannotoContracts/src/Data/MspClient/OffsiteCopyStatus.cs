/*
 * Sums up offsite copy state across VMs, serialized by name; members number 0 to 7 in declared
 * order.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    public enum OffsiteCopyStatus
    {
        [EnumMember]
        LastCopyForAllVmsOk,
        [EnumMember]
        StaleCopyOfMoreThan48Hours,
        [EnumMember]
        OneOrMoreCopyErrors,
        [EnumMember]
        OneOrMoreCopyWarnings,
        [EnumMember]
        StaleCopyNeverTaken,
        [EnumMember]
        CopyInProgress,
        [EnumMember]
        CopyPending,
        /// <summary>
        /// Unknown is 7, so a value never set reads as zero, LastCopyForAllVmsOk.
        /// </summary>
        [EnumMember]
        Unknown
    }
}
