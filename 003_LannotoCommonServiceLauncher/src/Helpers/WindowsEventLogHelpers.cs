/*
 * Writes an entry to the Windows Application event log under a source named after the executing
 * assembly. The source is registered under the Application log the first time it is missing.
 */
using System.Diagnostics;
using System.Reflection;

namespace Lannoto.Common.ServiceLauncher.Helpers
{
    public static class WindowsEventLogHelpers
    {
        public static void LogWindowsEvent(string message, EventLogEntryType type)
        {
            // Inside this library this is the service launcher assembly's own name, so every entry
            // from it shares one source.
            string eventSourceName = Assembly.GetExecutingAssembly().GetName().Name;
            if (!EventLog.SourceExists(eventSourceName))
            {
                EventLog.CreateEventSource(eventSourceName, "Application");
            }

            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = eventSourceName;
                eventLog.WriteEntry(message, type);
            }
        }
    }
}
