/*
 * OffsiteRestoreParameters adds an offsite target and a realm selection to the ordinary restore
 * inputs.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Node;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.HostManagement;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class OffsiteRestoreParameters : RestoreParameters
    {
        /// <summary>
        /// This property and RealmFolderPath have no DataMember attribute. They are dropped when
        /// the object is serialized and return at their default after a round trip.
        /// </summary>
        public BackupLocation TargetBackupLocation { get; set; }

        public string RealmFolderPath { get; set; }

        [DataMember]
        public RealmSelector RealmSelector { get; set; }
    }
}
