/*
 * Exposes the fixed Linux machine ID file path as a read-only static property.
 */
namespace Lannoto.Common.Cryptography.Constants
{
    public static class MachineIdConstants
    {
        public static string LinuxMachineIdPath
        {
            get
            {
                return "/etc/machine-id";
            }
        }
    }
}
