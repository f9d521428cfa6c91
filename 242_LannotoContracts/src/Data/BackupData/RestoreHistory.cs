/*
 * Serializable history entry for one restore. It records the backup and VM it came from, what the
 * VM was restored as, who ran it, its timings and sizes, and the restore type and result. It is
 * marked both [Serializable] and [DataContract]. Only members marked [DataMember] take part in
 * data contract serialization.
 */
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using Lannoto.Vmb.SharedContracts.Interfaces.BackupData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// Shows the timestamp in the universal sortable "u" pattern, yyyy-MM-dd HH:mm:ssZ.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("OperationTimestamp: {OperationTimestamp.ToString(\"u\")}")]
    [DataContract]
    public class RestoreHistory : IHistoryEntry, IIdentifiable
    {
        [DataMember]
        public BackupIdentifier BackupIdentifier { get; set; }
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public DateTime OperationTimestamp { get; set; }
        [DataMember]
        public DateTime VersionTimestamp { get; set; }
        [DataMember]
        public DateTime EndTime { get; set; }
        [DataMember]
        public TimeSpan ActiveDuration { get; set; }
        [DataMember]
        public TimeSpan PauseDuration { get; set; }
        [DataMember]
        public long DeltaSize { get; set; }
        [DataMember]
        public long FinalSize { get; set; }
        [DataMember]
        public long OriginalSize { get; set; }
        [DataMember]
        public long TransmittedSize { get; set; }
        [DataMember]
        public RestoreType RestoreType { get; set; }
        [DataMember]
        public RestoreResult RestoreResult { get; set; }
        [DataMember]
        public int ErrorNumber { get; set; }
        [DataMember]
        public string ErrorCode { get; set; }
        [DataMember]
        public string OriginalVirtualMachineID { get; set; }
        [DataMember]
        public string RestoredAsVirtualMachineID { get; set; }
        [DataMember]
        public string RestoredAsVirtualMachineFriendlyName { get; set; }
        [DataMember]
        public string UserDisplayName { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// Carries no [DataMember], so the data contract serializer neither writes nor reads it.
        /// </summary>
        public IEnumerable<Vmb.SharedContracts.Data.BackupData.BackupFile> Files { get; set; }

        /// <summary>
        /// The only constructor. Code that creates entries must supply both the operation and the
        /// version timestamp.
        /// </summary>
        public RestoreHistory(DateTime operationTimestamp, DateTime versionTimestamp)
        {
            this.OperationTimestamp = operationTimestamp;
            this.VersionTimestamp = versionTimestamp;
        }

        /// <summary>
        /// Returns a new GUID string on each call and leaves ID unchanged; the caller stores it.
        /// </summary>
        public string GenerateID() => Guid.NewGuid().ToString();
    }
}
