/*
 * Names the numeric ReturnValue codes that the WMI method calls in GeneralUtilities compare
 * against.
 */
namespace Lannoto.Providers.HyperV.Resources
{
    public static class ReturnCode
    {
        public const uint Completed = 0;
        /// <summary>
        /// Started means the call queued an asynchronous job; callers then wait on it with
        /// Utility.JobCompleted before deciding success.
        /// </summary>
        public const uint Started = 4096;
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
