/*
 * Describes one error-history entry: the host and virtual machine, when the error happened, the
 * job, the operation type and severity, and whether its popup is hidden.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System;
    using System.Runtime.Serialization;

    using Lannoto.Contracts.Data.Messages;

    /// <summary>
    /// DataMember has no Name, so members serialize under their property names.
    /// </summary>
    [DataContract]
    public class ErrorHistoryResultBrief
    {
        [DataMember]
        public string Guid { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string VmName { get; set; }

        [DataMember]
        public DateTime ErrorTime { get; set; }

        /// <summary>
        /// The time zone text and offset sit beside ErrorTime as separate members; this type does
        /// not combine them.
        /// </summary>
        [DataMember]
        public string ErrorTimeTz { get; set; }

        [DataMember]
        public int ErrorTimeOffset { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public ErrorMessageOperationType OperationType { get; set; }

        [DataMember]
        public ErrorMessageSeverity Severity { get; set; }

        [DataMember]
        public bool HidePopup { get; set; }
    }
}
