/*
 * Turns backup and restore results into multi-line text and writes it to the Windows Application
 * event log. The results arrive as EventLogBackup and EventLogRestore objects whose values are
 * already formatted as strings. GetInstance hands out one shared instance, although the public
 * constructor still lets callers create separate ones. Each public write method reads the result
 * type to choose an entry type and event ID, builds the message, and passes all three to the
 * private WriteToEventLog. WriteToEventLog registers the event source the first time it is needed
 * and logs any failure instead of throwing.
 */
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System;
using Lannoto.EndPointBackup.Common;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.EndPointBackup.Providers.Notifications
{
    public class EventLogProvider : BaseComponent, IDisposable
    {
        /// <summary>
        /// Guards the first creation of the shared instance, so two threads calling GetInstance at
        /// the same time build only one object.
        /// </summary>
        private static readonly object LockInstance = new object();
        private static EventLogProvider EventLogPoviderInstance;

        public EventLogProvider() : base("ApplicationEventLog")
        {

        }

        /// <summary>
        /// Uses double-checked locking: the unlocked null test skips the lock once the instance
        /// exists. The second test inside the lock stops a thread that was waiting on the lock from
        /// replacing an instance that another thread has just created.
        /// </summary>
        public static EventLogProvider GetInstance()
        {
            if (EventLogPoviderInstance == null)
            {
                lock (LockInstance)
                {
                    if (EventLogPoviderInstance == null)
                    {
                        EventLogPoviderInstance = new EventLogProvider();
                    }
                }
            }
            return EventLogPoviderInstance;
        }

        /// <summary>
        /// Prepares a message to be written in event log for a Backup event
        /// </summary>
        /// <param name="eventLogBackup"></param>
        public void WriteToEventLogBackup(EventLogBackup eventLogBackup)
        {
            string eventLogMessage = "File level backup result: ";
            //final variables being set depending on restore statuses.
            EventLogEntryType eventLogType = EventLogEntryType.Information;
            // Stays 0, with the Information type, when the result type matches none of the cases
            // below. The message then holds only the header and the start time.
            int eventID = 0;
            //generate message based on what happened
            switch (eventLogBackup.ResultType)
            {
                case ResultType.Success:
                // Both success results share one text and event ID 5200 and differ only in wording
                // and entry type. A Success result reads "File level backup result: Successful",
                // then "Backed <changed> (compressed to <compressed>).", then "File level backup
                // operation started at: <time> (Duration: <duration>)".
                case ResultType.SuccessWarning:
                    //Success
                    eventLogMessage += eventLogBackup.ResultType == ResultType.Success ? "Successful" : "Successful with warnings";
                    eventLogMessage += Environment.NewLine;
                    //Amount backed up
                    eventLogMessage += "Backed " + eventLogBackup.ChangedBytes + " (compressed to " + eventLogBackup.CompressedSize + "). " + Environment.NewLine;
                    //set def. failure and info parameters to be correct in our backup window.
                    eventLogType =  eventLogBackup.ResultType == ResultType.Success ? EventLogEntryType.Information : EventLogEntryType.Warning;
                    eventID = 5200;
                    break;
                case ResultType.Failed:
                // Failed and Aborted share event ID 5201. Failed is written as an Error entry and
                // Aborted as a Warning entry.
                case ResultType.Aborted:
                    //Failed
                    eventLogMessage += eventLogBackup.ResultType == ResultType.Aborted ? "Aborted" : "Failed";
                    eventLogMessage += Environment.NewLine;
                    // The error text is added only for Failed, so an aborted backup has no error
                    // line.
                    if (eventLogBackup.ResultType == ResultType.Failed) { eventLogMessage += eventLogBackup.ErrorInfo + Environment.NewLine; }
                    eventLogType = eventLogBackup.ResultType == ResultType.Aborted ? EventLogEntryType.Warning : EventLogEntryType.Error;
                    eventID = 5201;
                    break;
            }

            // Runs for every result type, including unmatched ones. The duration after it is added
            // only for the two success results.
            eventLogMessage += "File level backup ";
            //Timestamp
            eventLogMessage += "operation started at: " + eventLogBackup.StartTimestamp;
            //Duration
            if (eventLogBackup.ResultType == ResultType.Success|| eventLogBackup.ResultType==ResultType.SuccessWarning) { eventLogMessage += " (Duration: " + eventLogBackup.Duration + ")"; }
            //Write the completed event log
            this.WriteToEventLog(eventLogMessage, eventLogType, eventID);

        }

        /// <summary>
        /// Prepares a message to be written in event log for a Restore event
        /// </summary>
        /// <param name="eventLogRestore"></param>
        public void WriteToEventLogRestore(EventLogRestore eventLogRestore)
        {
            //final variables being set depending on restore statuses.
            int eventID = 0;
            string eventLogMessage = "Restore: ";
            EventLogEntryType eventLogType = EventLogEntryType.Information;


            // Follows the backup pattern with IDs 5202 and 5203. Both branches also state whether
            // the restore was granular or full. The success branch adds the target host, the file
            // and folder counts, and the restore size.
            switch (eventLogRestore.ResultType)
            {
                case ResultType.Success:
                case ResultType.SuccessWarning:
                    //Success
                    eventLogMessage += eventLogRestore.ResultType == ResultType.SuccessWarning ? "Successful with warnings" : "Successful";
                    eventLogMessage += Environment.NewLine;
                    eventLogMessage += "Restore type: ";
                    eventLogMessage += eventLogRestore.IsFlrGranular ? "Granular" : "Full";
                    eventLogMessage += Environment.NewLine;
                    //Restore host
                    eventLogMessage += "Restored to " + eventLogRestore.RestoreHost + Environment.NewLine;
                    //Restored items
                    eventLogMessage += string.Format("Restored files: {0}", eventLogRestore.NumberOfFiles) + Environment.NewLine;
                    eventLogMessage += string.Format("Restored folders: {0}", eventLogRestore.NumberOfDirectories) + Environment.NewLine;
                    //Amount restored 
                    eventLogMessage += "Restore size " + eventLogRestore.RestoreSize + ". " + Environment.NewLine;
                    //set def. failure and info parameters to be correct in our backup window.
                    eventID = 5202;
                    eventLogType = eventLogRestore.ResultType == ResultType.SuccessWarning ? EventLogEntryType.Warning :EventLogEntryType.Information ;
                    break;
                case ResultType.Failed:
                case ResultType.Aborted:
                    //Failed
                    eventLogMessage += eventLogRestore.ResultType == ResultType.Failed ? "Failed":"Aborted";

                    eventLogMessage += Environment.NewLine;
                    eventLogMessage += "Restore type: ";
                    eventLogMessage += eventLogRestore.IsFlrGranular ? "Granular" : "Full";
                    eventLogMessage += Environment.NewLine;
                    // As with backups, only Failed appends the error text. Aborted gets the
                    // Warning entry type with no error line.
                    if (eventLogRestore.ResultType == ResultType.Failed) { eventLogMessage += eventLogRestore.ErrorInfo + Environment.NewLine; }
                    eventID = 5203;
                    eventLogType = eventLogRestore.ResultType == ResultType.Failed? EventLogEntryType.Error : EventLogEntryType.Warning;
                    break;
            }

            //Timestamp
            eventLogMessage += "Operation started at: " + eventLogRestore.StartTimestamp;
            //Duration
            if (eventLogRestore.ResultType == ResultType.Success || eventLogRestore.ResultType == ResultType.SuccessWarning) { eventLogMessage += " (Duration: " + eventLogRestore.Duration + ")"; }
            //Write the completed event log
            this.WriteToEventLog(eventLogMessage, eventLogType, eventID);

        }
        public void Dispose()
        {

        }

        /// <summary>
        /// Internal function that writes an event log.
        /// </summary>
        /// <param name="Message"></param>
        /// <param name="Type"></param>
        /// <param name="EventID"></param>
        private void WriteToEventLog(string Message, EventLogEntryType Type, int EventID)
        {
            try
            {
                // Creating the source registers it under the Application log. This check limits
                // registration to the first write on a machine where the source is missing.
                if (!EventLog.SourceExists("Lannoto Endpoint Backup"))
                {
                    EventLog.CreateEventSource("Lannoto Endpoint Backup", "Application");
                }
                // Passes the entry type and event ID chosen by the calling method straight
                // through.
                EventLog.WriteEntry("Lannoto Endpoint Backup", Message, Type, EventID);
            }
            catch(Exception e)
            {
                // A failure here, including one from checking for or creating the source, is
                // logged through Logger rather than rethrown, so the calling write method returns
                // normally.
                Logger.Error("WriteToEventLog error", e, this, nameof(WriteToEventLog));
            }
        }
    }
}
