/*
 * Wraps the backup's VM config text in a read-only UTF-8 MemoryStream, which the caller disposes.
 */
using System.IO;
using System.Text;

namespace Lannoto.Providers.Proxmox.Contracts
{
    public static class OperaExtensions
    {
        public static Stream OpenVirtualMachineConfigStream(this IBackupOpera opera)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(opera.VirtualMachineConfigContent), false);
        }
    }
}
