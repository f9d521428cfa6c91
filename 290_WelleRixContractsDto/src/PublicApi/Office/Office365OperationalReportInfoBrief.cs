/*
 * Backup state of one workload, reused for the mailbox, OneDrive, drive items and Teams chat slots
 * of the user and group report entries.
 */
using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office
{
    [DataContract]
    public class Office365OperationalReportInfoBrief
    {
        [DataMember]
        public OperationalReportBackupState BackupState { get; set; }

        /// <summary>
        /// Non-nullable, so it holds DateTime.MinValue unless set.
        /// </summary>
        [DataMember]
        public DateTime LastBackup { get; set; }

        /// <summary>
        /// Human-readable message which describes the cause of BackupState
        /// </summary>
        [DataMember]
        public string LastErrorMessage { get; set; }
    }
}
