/*
 * Groups two SDK-wide constants, a long and a day-based interval.
 */
namespace WelleRix.Sdk.Base.Helpers
{
    public static class CmcSdkConstants
    {
        public const long SemaphoreSlimUnlock = 300000;
        public const double RoeClientSyncIntervalInDays = 1;
    }
}
