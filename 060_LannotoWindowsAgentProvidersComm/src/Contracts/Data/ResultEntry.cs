/*
 * Common result record shared by backup, restore and offsite-copy runs. It builds on
 * PhysicalMachineFileEntry and is serialized as a data contract. It carries job and realm ids, a
 * timestamp, the outcome, a duration, error texts and size counters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public class ResultEntry : PhysicalMachineFileEntry
    {
        public ResultEntry()
        {
            // ECHash is inherited and starts as the string "0" rather than null.
            ECHash = "0";
            // Both lists start empty, so an entry built in code never holds null for them;
            // deserialized entries skip this constructor.
            ExtendedErrors = new List<string>();
            OperatingVolumes = new List<OperatingVolume>();
        }

        [DataMember]
        public Guid JobId;
        
        [DataMember]
        public Guid RealmId;
        
        [DataMember]
        public DateTime OperationTimeStamp;

        [DataMember]
        public ResultType Result;

        [DataMember]
        public int Duration;

        [DataMember]
        public string DbErrorText;

        [DataMember]
        public string ResetCorruptionDetail;

        [DataMember]
        public List<string> ExtendedErrors;

        [DataMember]
        public Exception Exception;

        [DataMember]
        public long ChangedBytes;

        [DataMember]
        public long OriginalSize;

        [DataMember]
        public long CompressedSize;

        [DataMember]
        public List<OperatingVolume> OperatingVolumes;
    }
}
