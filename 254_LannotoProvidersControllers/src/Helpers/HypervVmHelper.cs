/*
 * Creates Hyper-V virtual machines and attaches disks to them by building and running PowerShell
 * commands, one command per VM or per disk.
 */
using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Powershell;

namespace Lannoto.Providers.Controllers.Helpers
{
    static class HypervVmHelper
    {
        #region Interface

        public static void CreateVirtualMachine(string vmname, long ramSizeInBytes, bool isGen2)
        {
            // The generation is 2 when isGen2 is set and 1 otherwise; startup memory is passed in
            // bytes.
            PowershellCommandBuilder.CreateCommand("Hyper-V\\New-VM").
                AddParameter("Name", vmname)
                .AddParameter("MemoryStartupBytes", ramSizeInBytes)
                .AddParameter("Generation", isGen2 ? 2 : 1)
                .ExecuteWithoutOutput();

            Tracer.Info("The new VM: " + vmname + " with " + StringUtilities.FormatBytesAsHumanReadable(ramSizeInBytes) + " of RAM was created successful.", typeof(HypervVmHelper));
        }

        public static void AddDisksToVirtualMachine(string vmname, List<string> vhdPaths)
        {
            // Paths that carry the \\?\ long-path prefix have it stripped before being passed to
            // Add-VMHardDiskDrive; other paths pass unchanged.
            string longPathPrefix = "\\\\?\\";

            var vhd = string.Empty;
            foreach (var path in vhdPaths)
            {
                if (path.StartsWith(longPathPrefix))
                {
                    vhd = path.Substring(longPathPrefix.Length);
                }
                else
                {
                    vhd = path;
                }

                // Disks are attached in the order of the list, one command per path.
                PowershellCommandBuilder.CreateCommand("Add-VMHardDiskDrive")
                    .AddParameter("VMName", vmname)
                    .AddParameter("Path", vhd)
                    .ExecuteWithoutOutput();
            }

            Tracer.Info("Virtual disks were added to VM: " + vmname + " ", vhdPaths, typeof(HypervVmHelper));
        }

        #endregion Interface
    }
}
