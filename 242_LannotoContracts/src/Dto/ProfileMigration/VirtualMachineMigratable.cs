/*
 * Describes a virtual machine that may be migrated, with its cluster, its host details, its source
 * size, and its primary and two offsite backup locations.
 */
namespace Lannoto.Contracts.Dto.ProfileMigration
{
    public class VirtualMachineMigratable
    {
        public string ClusterId { get; set; }
        public string HostId { get; set; }
        /// <summary>
        /// HostType and VirtualMachineType are plain integers, with no enum mapping given here.
        /// </summary>
        public int HostType { get; set; }
        public string HostName { get; set; }
        public string HostLabel { get; set; }
        public string HostAddress { get; set; }
        public string VirtualMachineId { get; set; }
        public string VirtualMachineSystemId { get; set; }
        public int VirtualMachineType { get; set; }
        public string VirtualMachineName { get; set; }
        /// <summary>
        /// In Bytes
        /// </summary>
        public long VmSourceSize { get; set; }
        /// <summary>
        /// The primary location is a plain string, while the two offsite entries are pool ids.
        /// </summary>
        public string PrimaryBackupLocation { get; set; }
        public string FirstOffsiteBackupLocationPoolId { get; set; }
        public string SecondOffsiteBackupLocationPoolId { get; set; }
    }
}
