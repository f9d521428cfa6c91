/*
 * Carries a migration progress update back to the caller, adding error text, progress counters and
 * a result to the inherited abort flag.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Common
{
    [DataContract]
    public class V7MigrateProgressReply : V7MigrateProgressRequest
    {
        [DataMember]
        public string ErrorMessage;
        [DataMember]
        public long CurrentProgress;
        [DataMember]
        public long TotalProgress;
        [DataMember]
        public V7MigrationResult MigrationResult;

        /// <summary>
        /// Any non-empty message counts as an error.
        /// </summary>
        public bool ErrorOccured => !string.IsNullOrEmpty(ErrorMessage);
    }
}
