/*
 * Holds process-wide tuning values for the client providers: timer periods, retry counts, batch
 * and buffer sizes, and text formats. The fields are public static and not readonly, so any code
 * can change them at run time and every reader sees the change.
 */
namespace Lannoto.Providers.MspClient
{
    public static class Settings
    {
        public static int MspProviderSignalerTimer = 30000;
        public static int MspProviderSignalerReconnectionTimer = 300000;
        /// <summary>
        /// Written as minutes × seconds × 1000, giving 900000 milliseconds, or 15 minutes.
        /// </summary>
        public static int MspProviderInfrastructureTimer = 15 * 60 * 1000;
        public static int MspProviderActiveInstructionsTimer = 15 * 60 * 1000;
        /// <summary>
        /// 24 * 60 * 60 * 1000 = 86400000, one day in milliseconds, still well inside int range.
        /// </summary>
        public static int MspProviderRoeTimer = 24 * 60 * 60 * 1000;
        /// <summary>
        /// Declared short, so the value cannot exceed 32767; this 10000 and the 30000 below sit
        /// near that limit.
        /// </summary>
        public static short SignalerClientProviderMainTimer = 10000;
        public static int MspSplaProviderMainTimer = 60 * 60 * 1000;
        public static short MspSplaProviderRefreshSuccessAfterHours = 24;
        public static short MspSplaProviderRefreshFailureAfterHours = 1;
        public static short ApiClientProviderMainTimer = 30000;
        /// <summary>
        /// Six hours: 60*60*1000 = 3600000, times 6 gives 21600000.
        /// </summary>
        public static int ApiStorageBillingMainTimer = 60*60*1000*6;
        public static int ApiClientProviderMainTimerLong = 600000;
        public static short ActiveInstructionResponseMaxMinutes = 15;
        public static short SendHandshakeDays = 1;
        public static short SendHeartbeatMinutes = 1;
        public static short TransmissionBatchSize = 500;
        public static short TransmissionSmallBatchSize = 50;
        public static short SignalerTransferBufferSizeBytes = 4096;
        public static string SignalerTransmissionSplitter = "\n";
        public static short LastNumberOfInstructionsToSave = 500;
        public static short SignalerMaxConcurrentAgentCalls = 5;
        /// <summary>
        /// Custom .NET format pattern using a 24-hour clock, with no time zone part.
        /// </summary>
        public static string DateFormat = "yyyy-MM-dd HH:mm:ss";
        public static short ActivityInProgressSeconds = 10;
        public static int MspSignalerConnectionTimeout = 300000;
        public static int MspConfigurationDownloadTimer = 1200000;
        public static int MspConfigurationDownloadMaxRetries = 3;
    }
}
