/*
 * One row of an operations report with camelCase keys: a nullable timestamp plus a preformatted
 * label, a result from the local Enums.OperationResult, a warning flag, and the cluster, host, VM
 * and job ids that place the operation.
 */
using System;
using System.Runtime.Serialization;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using Lannoto.Store.Contracts;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class OperationRowBrief
    {
        /// <summary>
        /// Nullable and set independently of TimestampLabel; nothing in this type keeps the two in
        /// step.
        /// </summary>
        [DataMember(Name = "timestamp")]
        public DateTime? Timestamp { get; set; }

        [DataMember(Name = "timestampLabel")]
        public string TimestampLabel { get; set; }

        [DataMember(Name = "hasWarnings")]
        public bool HasWarnings { get; set; }

        [DataMember(Name = "operationResult")]
        public OperationResult OperationResult { get; set; }

        [DataMember(Name = "operationLabel")]
        public string OperationLabel { get; set; }

        [DataMember(Name = "clusterId")]
        public string ClusterId { get; set; }

        [DataMember(Name = "hostId")]
        public string HostId { get; set; }

        [DataMember(Name = "virtualMachineSystemId")]
        public string VirtualMachineSystemId { get; set; }

        [DataMember(Name = "virtualMachineName")]
        public string VirtualMachineName { get; set; }

        [DataMember(Name = "operationInfo")]
        public string OperationInfo { get; set; }

        [DataMember(Name = "jobId")]
        public string JobId { get; set; }

        [DataMember(Name = "hostLabel")]
        public string HostLabel { get; set; }

        /// <summary>
        /// A plain int here, where OperationHistoryBrief uses the JobOperationType enum type for
        /// the same member name.
        /// </summary>
        [DataMember(Name = "jobOperationType")]
        public int JobOperationType { get; set; }

        /// <summary>
        /// Nullable, so a row may carry no entity type.
        /// </summary>
        [DataMember(Name = "entityType")]
        public EntityIdentifier.EntityTypes? EntityType { get; set; }
    }
}
