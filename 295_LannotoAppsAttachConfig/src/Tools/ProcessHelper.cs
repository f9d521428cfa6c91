using System.Diagnostics;

namespace Lannoto.Apps.AttachConfig.Tools
{
    public static class ProcessHelper
    {
        /// <summary>
        /// True when a process of that name (without ".exe") runs on this machine.
        /// </summary>
        public static bool IsProcessOpen(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }
    }
}
