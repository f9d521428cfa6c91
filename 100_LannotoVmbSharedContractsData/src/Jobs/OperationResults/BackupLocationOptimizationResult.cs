/*
 * Result of a backup location optimization run. To the base result it adds the location worked on,
 * a long total of what was freed and a flag saying whether the optimization completed. All three
 * are serialized as data members.
 */
using Lannoto.Vmb.SharedContracts.Data.CBT;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class BackupLocationOptimizationResult : BaseOperationResult
    {
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        [DataMember]
        public long TotalFreed { get; set; }

        [DataMember]
        public bool IsOptimizationCompleted { get; set; }

        public BackupLocationOptimizationResult() : base()
        {
        }
    }
}
