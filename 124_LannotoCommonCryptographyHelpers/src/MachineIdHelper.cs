using System;
using System.IO;

namespace Lannoto.Common.Cryptography.Helpers
{
    public static class MachineIdHelper
    {
        /// <summary>
        /// The Linux machine's identifier (systemd's /etc/machine-id), which machine-bound
        /// encryption keys are derived from on Linux.
        /// </summary>
        public static string RetrieveLinuxMachineId() => File.ReadAllText("/etc/machine-id").Trim();
    }
}
