using Lannoto.Common.Tracing.Sources;

namespace Lannoto.WindowsAgent.Common
{
    /// <summary>
    /// Marks the start and end of a block of related log lines, so a long job log can be read
    /// region by region.
    /// </summary>
    public static class ErrorHelper
    {
        public static void StartRegion(this ITraceSource logger, string message, object caller)
        {
            logger.Info("--- START_REGION--- " + message, caller);
        }

        public static void EndRegion(this ITraceSource logger, string message, object caller)
        {
            logger.Info("--- END_REGION--- " + message, caller);
        }
    }
}
