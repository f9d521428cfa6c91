using System;
using System.Linq;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    public static class SourceFileHelpers
    {
        /// <summary>
        /// A file is excluded when the machine's backup settings list it among the excluded
        /// virtual disks (paths compared without regard to case).
        /// </summary>
        public static bool IsBackupFileExcluded(VirtualMachineBase virtualMachine, string filePath)
        {
            return virtualMachine.BackupSettings?.ExcludedVirtualDiskList != null
                   && virtualMachine.BackupSettings.ExcludedVirtualDiskList.Any(excluded => string.Equals(excluded, filePath, StringComparison.OrdinalIgnoreCase));
        }
    }
}
