/*
 * Name, memory and location for a virtual machine created by a restore.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class VirtualMachineSettingsBrief
    {
        public string Name { get; set; }

        public int Ram { get; set; }

        public LocationBrief Location { get; set; }

        /// <summary>
        /// Ram must be at least 32, so 31 fails. Location is only null-checked, not validated.
        /// </summary>
        public bool IsValid()
        {
            return Location != null
                && !string.IsNullOrWhiteSpace(Name)
                && Ram >= 32;
        }
    }
}
