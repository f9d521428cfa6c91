/*
 * Links a virtual machine and its cluster to one backup location and pool, with the size of its
 * protected data and the location type. AppendToLog writes all seven fields as one line on a
 * builder the caller supplies.
 */
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public class StorageBillingVmDetails
    {
        /// <summary>
        /// The cluster reference.
        /// </summary>
        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// The machine guid
        /// </summary>
        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string BackupLocationPath { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }

        /// <summary>
        /// the total size of the vm files we are protecting
        /// </summary>
        [DataMember]
        public long ProtectedVmDataSize { get; set; }

        [DataMember]
        public LocationType BackupLocationType { get; set; }

        /// <summary>
        /// Adds exactly one line to the caller's builder; null strings show as empty text after
        /// their labels.
        /// </summary>
        public void AppendToLog(StringBuilder logBuilder)
        {
            logBuilder.AppendLine($"ClusterId: {ClusterId} VirtualMachineId: {VirtualMachineId} " +
                                  $"BackupLocationId: {BackupLocationId} BackupLocationPath: {BackupLocationPath} " +
                                  $"BackupLocationType: {BackupLocationType}  BackupLocationPoolId: {BackupLocationPoolId} ProtectedVmDataSize: {ProtectedVmDataSize} ");
        }
    }
}
