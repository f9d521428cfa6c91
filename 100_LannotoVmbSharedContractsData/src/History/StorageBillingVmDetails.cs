/*
 * Records one VM's protected data size together with its cluster and backup location details, and
 * can append itself to a log as a single line.
 */
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Vmb.SharedContracts.Data.History
{
    [DataContract]
    public class StorageBillingVmDetails
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string BackupLocationPath { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }

        [DataMember]
        public long ProtectedVmDataSize { get; set; }

        [DataMember]
        public LocationType BackupLocationType { get; set; }

        /// <summary>
        /// Fields print in placeholder order, with BackupLocationType before BackupLocationPoolId.
        /// A null string prints as nothing; a size of 1024 ends the line with "ProtectedVmDataSize:
        /// 1024 " followed by the newline.
        /// </summary>
        public void AppendToLog(StringBuilder logBuilder)
        {
            logBuilder.AppendLine(
                string.Format("ClusterId: {0} VirtualMachineId: {1} BackupLocationId: {2} BackupLocationPath: {3} BackupLocationType: {4}  BackupLocationPoolId: {5} ProtectedVmDataSize: {6} ",
                    ClusterId,
                    VirtualMachineId,
                    BackupLocationId,
                    BackupLocationPath,
                    BackupLocationType,
                    BackupLocationPoolId,
                    ProtectedVmDataSize));
        }
    }
}
