/*
 * Result record of a backup run. It extends the shared result entry with per-disk results,
 * snapshot details, versions to delete and an offsite copy, all as data contract members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public class BackupResultEntry : ResultEntry
    {
        /// <summary>
        /// Leaves DiskResults and SnapshotDetails null; only the lists created by the base
        /// constructor exist after construction.
        /// </summary>
        public BackupResultEntry()
        {
        }

        [DataMember]
        public List<DiskResult> DiskResults;

        [DataMember]
        public List<SnapshotDetails> SnapshotDetails;

        [DataMember]
        public string OsVersion;

        [DataMember]
        public string ServerAddress;

        [DataMember]
        public bool StartFromScratchDetected;

        [DataMember]
        public VersionsToDelete VersionToDelete;

        [DataMember]
        public OffsiteCopy OffsiteCopy;
    }
}
