/*
 * Reports a verification pass for one backup location: a float percentage, whether a full scan
 * completed, and a list of DataVerificationRealmResult entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    [DataContract]
    public class DataVerificationResults {
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        [DataMember]
        public float Percentage { get; set; }

        [DataMember]
        public bool FullScanComplete { get; set; }
        
        [DataMember]
        public List<DataVerificationRealmResult> AffectedRealms {get; set;}


    }
}
