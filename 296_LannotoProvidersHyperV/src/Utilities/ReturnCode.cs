/*
 * Gives names to the uint return codes of Hyper-V WMI method calls, so a call's result can be
 * compared by name rather than by number.
 */
namespace Lannoto.Providers.HyperV.Utilities
{
    /// <summary>
    /// Source 2008 R2 http://msdn.microsoft.com/en-us/library/cc 136808.aspx
    /// </summary>
    public static class ReturnCode
    {
        public const uint Completed = 0;
        /// <summary>
        /// Started means the call was accepted and continues as a job rather than having finished.
        /// </summary>
        public const uint Started = 4096;
        /// <summary>
        /// The error codes run consecutively from Failed at 32768 up to OutofMemory at 32778.
        /// </summary>
        public const uint Failed = 32768;
        public const uint AccessDenied = 32769;
        public const uint NotSupported = 32770;
        public const uint Unknown = 32771;
        public const uint Timeout = 32772;
        public const uint InvalidParameter = 32773;
        public const uint SystemInUse = 32774;
        public const uint InvalidState = 32775;
        public const uint IncorrectDataType = 32776;
        public const uint SystemNotAvailable = 32777;
        public const uint OutofMemory = 32778;
    }
}
