using System;
using System.Runtime.Serialization;

namespace Lannoto.Providers.Deduplication.Providers
{
    /// <summary>
    /// Contains information about backups stored in the working folder. 
    /// </summary>
    [DataContract]
    public class WorkingFolderInfo
    {
        /// <summary>
        /// The guid of the last successful backup.
        /// </summary>
        [DataMember]
        public Guid LastSuccessfulBackupId;
    }
}
