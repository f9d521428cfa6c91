// ReSharper disable once SuggestVarOrType_Elsewhere

using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    /// <summary>
    /// Result of an offsite copy job, reporting the local and offsite locations used alongside
    /// reset flag and retention updates.
    /// </summary>
    [DataContract]
    public class OffsiteCopyOperationResult : BaseOperationResult
    {
        #region Properties
        /// <summary>
        /// Holds the backup chain's latest reset flag collection. This includes the current reset flag as well.
        /// </summary>
        [DataMember]
        public List<ResetFlag> UpdatedResetFlags { get; set; }

        /// <summary>
        /// Holds the backup chain's latest retention results.
        /// </summary>
        [DataMember]
        public List<RetentionResults> RetentionResults { get; set; }

        /// <summary>
        /// Kept apart from OffsiteLocationUsed so both ends of the copy are recorded.
        /// </summary>
        [DataMember]
        public BackupLocation LocalLocationUsed { get; set; }

        [DataMember]
        public BackupLocation OffsiteLocationUsed { get; set; }

        /// <summary>
        /// Nullable, so null means no format was reported.
        /// </summary>
        [DataMember]
        public BackupVersionFormat? BackupVersionFormat { get; set; }

        [DataMember]
        public DataVerificationResults DataVerificationResults { get; set; }

        [DataMember]
        public CdpBackupType BackupType { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Both lists start empty rather than null and the backup type as Unknown; locations and
        /// verification results stay null. Unlike BackupOperationResult, this type does not
        /// override Clone.
        /// </summary>
        public OffsiteCopyOperationResult()
        {
            UpdatedResetFlags = new List<ResetFlag>();
            RetentionResults = new List<RetentionResults>();
            BackupType = CdpBackupType.Unknown;
        }
        #endregion
    }
}
