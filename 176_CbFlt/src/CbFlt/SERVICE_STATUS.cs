using System.Runtime.InteropServices;

namespace CbFlt
{
    /// <summary>
    /// The Win32 SERVICE_STATUS of the driver's service, as GetDriverStatus reports it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }
}
