using System;

namespace Lannoto.Common.Cryptography.Helpers
{
    public static class MachineIdHelper
    {
        /// <summary>
        /// Always throws; callers on this build never receive an identifier.
        /// </summary>
        public static string RetrieveLinuxMachineId() => throw new PlatformNotSupportedException("This operation is only supported on OS Platform Linux.");
    }
}
