/*
 * Reports whether a PPF monitor state means a scan is pending: Default gives false, the two
 * triggered states give true.
 */
using System;

namespace Lannoto.Store.Contracts.HealthMonitor
{
    public static class PPFMonitorStateExtensions
    {
        public static bool AwaitingScan(this PPFMonitorState state)
        {
            switch (state)
            {
                case PPFMonitorState.Default:
                    return false;
                case PPFMonitorState.RebuildTriggered:
                case PPFMonitorState.DataVerificationScanTriggered:
                    return true;
            }

            // Any other value, including an undefined number cast to the enum, throws.
            throw new NotSupportedException($"PPF monitor state {state} not supported");
        }
    }
}
