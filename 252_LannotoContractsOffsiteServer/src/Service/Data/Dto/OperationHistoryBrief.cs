/*
 * Flattens one history record of a job run into wire fields: source and destination host, backup
 * location and VM names, the result with a warning flag, operation and trigger types, timing and
 * processed sizes. Members carry no DataMember Name, so each property name is its wire key and
 * renaming a property changes the payload.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class OperationHistoryBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public string SourceHostName { get; set; }

        [DataMember]
        public string SourceBackupLocationName { get; set; }

        [DataMember]
        public string SourceBackupLocationDetails { get; set; }

        [DataMember]
        public string DestinationBackupLocationDetails { get; set; }

        [DataMember]
        public string DestinationVmName { get; set; }

        [DataMember]
        public string DestinationHostLabel { get; set; }

        [DataMember]
        public BaseResult JobResult { get; set; }

        [DataMember]
        public bool HasWarnings { get; set; }

        [DataMember]
        public bool Deleted { get; set; }

        [DataMember]
        public HostType SourceHostType { get; set; }

        [DataMember]
        public string SourceHostLabel { get; set; }

        [DataMember]
        public string SourceVmName { get; set; }

        [DataMember]
        public JobOperationType JobOperationType { get; set; }

        [DataMember]
        public JobSubOperationType JobSubOperationType { get; set; }

        [DataMember]
        public TriggerType TriggerType { get; set; }

        [DataMember]
        public DateTime OperationTime { get; set; }

        /// <summary>
        /// The start time zone travels apart from OperationTime, as a string name and a nullable
        /// integer offset, so a record may carry a zone name without any offset.
        /// </summary>
        [DataMember]
        public string TimeStartedTz { get; set; }

        [DataMember]
        public int? TimeStartedOffset { get; set; }

        [DataMember]
        public long TotalDuration { get; set; }

        /// <summary>
        /// Both size counters are longs, so values beyond the int range fit; TreatedSizeProcessed
        /// and OriginalSizeProcessed are filled independently.
        /// </summary>
        [DataMember]
        public long TreatedSizeProcessed { get; set; }

        [DataMember]
        public long OriginalSizeProcessed { get; set; }

        /// <summary>
        /// Nullable, unlike the other enum members here, so a record may carry no entity type at
        /// all.
        /// </summary>
        [DataMember]
        public EntityIdentifier.EntityTypes? EntityType { get; set; }
    }
}
