/*
 * Holds one process-wide, writable service name shared through a static property.
 */
namespace Lannoto.Services.BackupAgent.Ioc.Helpers
{
    public static class BackupAgentStartupHelper
    {
        /// <summary>
        /// Null until assigned; any caller may overwrite it at any time.
        /// </summary>
        public static string BackupAgentServiceName { get; set; }
    }
}
