/*
 * Result of an RDF optimization for one backup location: the total amount freed and whether the
 * optimization finished.
 */
using Lannoto.Contracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    [DataContract]
    public class RdfOptimizationResults {
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        [DataMember]
        public long TotalFreed { get; set; }

        [DataMember]
        public bool IsOptimizationCompleted { get; set; }
    }
}
