/*
 * OffsiteCopyOperationResult is the result of an offsite copy job, extending BaseOperationResult.
 * It adds reset flags, retention results, the local and offsite locations used, the backup version
 * format, data verification results and the backup type.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.Retention;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class OffsiteCopyOperationResult : BaseOperationResult
    {
        [DataMember]
        public List<ResetFlag> UpdatedResetFlags { get; set; }

        [DataMember]
        public List<RetentionResults> RetentionResults { get; set; }

        /// <summary>
        /// This property should be filled in by the jobs when they create the operation result object. It is used to do
        /// any post-job retention work.
        /// </summary>
        [DataMember]
        public BackupLocation LocalLocationUsed { get; set; }

        /// <summary>
        /// This is recorded separately from LocalLocationUsed so that both ends of the copy are
        /// available after the job.
        /// </summary>
        [DataMember]
        public BackupLocation OffsiteLocationUsed { get; set; }

        /// <summary>
        /// This is nullable, so leaving it null means no format was recorded, which is different
        /// from any real format value.
        /// </summary>
        [DataMember]
        public BackupVersionFormat? BackupVersionFormat { get; set; }
        [DataMember]
        public DataVerificationResults DataVerificationResults { get; set; }
        [DataMember]
        public Cdp.CdpBackupType BackupType { get; set; }

        /// <summary>
        /// The lists start empty so results can be appended at once, and BackupType starts as
        /// Unknown. The serializer does not run this constructor, so these defaults do not apply to
        /// a deserialized instance.
        /// </summary>
        public OffsiteCopyOperationResult()
        {
            UpdatedResetFlags = new List<ResetFlag>();
            RetentionResults = new List<RetentionResults>();

            BackupType = Cdp.CdpBackupType.Unknown;
        }
    }
}
