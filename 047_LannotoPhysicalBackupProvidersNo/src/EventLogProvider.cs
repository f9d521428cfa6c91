/*
 * Turns backup and restore results into text entries in the Windows Application event log. A
 * caller gets the shared instance through GetInstance, fills an EventLogBackup or EventLogRestore
 * from a result entry, and passes it to WriteToEventLogBackup or WriteToEventLogRestore. Each of
 * those builds a multi-line message and picks an entry type and event id from the result type,
 * then hands them to WriteToEventLog. That private method registers the event source under the
 * Application log when it is missing and writes the entry, logging instead of throwing when
 * anything fails. The instance keeps no state between calls.
 */
using System;
using System.Diagnostics;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    public class EventLogProvider : BaseComponent, IDisposable
    {
        /// <summary>
        /// Guards creation of the shared instance; it is static, so every caller locks the same
        /// object.
        /// </summary>
        private static readonly object LockInstance = new object();      
        private static EventLogProvider EventLogPoviderInstance = null;

        public static EventLogProvider GetInstance ()
        {
            // The unlocked check skips the lock once the instance exists; the second check inside
            // the lock stops two racing threads from each creating an instance.
            if (null == EventLogPoviderInstance)
            {
                lock (LockInstance)
                {
                    if (null == EventLogPoviderInstance)
                    {
                        EventLogPoviderInstance = new EventLogProvider();
                    }
                }
            }            
            return EventLogPoviderInstance;
        }

        public EventLogProvider () : base("ApplicationEventLog")
        {
        }

        #region API        
        
        /// <summary>
        /// Writes an event to the Application Event log
        /// </summary>
        /// <param name="eventLogBackup">Result of an Backup operation for the notification</param>
        /// <param name="isAos">Is AOS- preconfigures some information</param>
        public void WriteToEventLogBackup (EventLogBackup eventLogBackup, bool isAos = false)
        {
            // With isAos set, the fixed phrases read "Offsite copy" instead of "Backup"; the data
            // shown is the same.
            var message = isAos ? "Offsite copy result: " : "Backup result: ";
            EventLogEntryType eventType = EventLogEntryType.Information;
            int eventId = 0;

            //pick the message by the backup result
            switch (eventLogBackup.ResultType)
            {
                // Both success results share one text block; the ternaries below choose the
                // wording and the entry type, Information for plain success and Warning for
                // success with warnings, both under event id 5100.
                case ResultType.Successful:                
                case ResultType.SuccessfulWithWarnings:
                    message += eventLogBackup.ResultType == ResultType.Successful ? "Successful" : "Successful with warnings";
                    message += Environment.NewLine;
                    // ChangedSize and CompressedSize are already readable strings built by
                    // EventLogBackup, so they are inserted as they are.
                    message += "Backed " + eventLogBackup.ChangedSize + " (compressed to " + eventLogBackup.CompressedSize + "). " + Environment.NewLine;
                    eventId = 5100;
                    eventType = eventLogBackup.ResultType == ResultType.Successful ? EventLogEntryType.Information : EventLogEntryType.Warning;
                    break;
                // Failed becomes an Error entry and Aborted a Warning, both with event id 5101,
                // and the message carries ErrorInfo instead of sizes.
                case ResultType.Failed:
                case ResultType.Aborted:
                    message += eventLogBackup.ResultType == ResultType.Aborted ? "Aborted" : "Failed";
                    message += Environment.NewLine;
                    message += eventLogBackup.ErrorInfo + Environment.NewLine;
                    eventId = 5101;
                    eventType = eventLogBackup.ResultType == ResultType.Aborted ? EventLogEntryType.Warning : EventLogEntryType.Error;
                    break;
            }
            //append extra info
            message += isAos ? "Offsite copy " : "Backup ";
            // A result type that matches no case leaves eventId at 0 and the type at Information,
            // so the message is just the prefix followed directly by this started-at text.
            message += "operation started at: " + eventLogBackup.StartTimestamp;
            // Duration is added only for successful results.
            if (eventLogBackup.ResultType == ResultType.Successful || eventLogBackup.ResultType == ResultType.SuccessfulWithWarnings)
            {
                message += " (Duration: " + eventLogBackup.Duration + ")";
            }
            WriteToEventLog(message, eventType, eventId);
        }

        /// <summary>
        /// Writes an event to the Application Event log
        /// </summary>
        /// <param name="eventLogRestore">Result of an Restore operation for the notification</param>
        /// <param name="isAos">Is AOS- preconfigures some information</param>
        public void WriteToEventLogRestore(EventLogRestore eventLogRestore, bool isAos = false)
        {
            int eventId = 0;
            // Same prefix scheme as the backup method, with "Offsite Restore" when isAos is set.
            var message = isAos ? "Offsite Restore result: " : "Restore result: ";
            EventLogEntryType eventType = EventLogEntryType.Information;
            var resultType = eventLogRestore.ResultType;

            //pick the message by the backup result
            switch (resultType)
            {
                case ResultType.Successful:
                case ResultType.SuccessfulWithWarnings:                    
                    message += eventLogRestore.ResultType == ResultType.SuccessfulWithWarnings ? "Successful with warnings" : "Successful";
                    message += Environment.NewLine;
                    message = message + "Restored ";
                    // Example: IsRestoreToVirtualDisks with NumberOfVolumes 2 and RestoreHost
                    // "srv" gives "Restored 2 volume(s) as Virtual Disk(s) to srv"; otherwise the
                    // line reads "Restored as Virtual Machine to srv".
                    message = message + (eventLogRestore.IsRestoreToVirtualDisks ? string.Format("{0} volume(s) as Virtual Disk(s) ", eventLogRestore.NumberOfVolumes) : "as Virtual Machine ");
                    message = message + "to " + eventLogRestore.RestoreHost + Environment.NewLine;
                    // VolumesMessage is built by EventLogRestore with a leading space and a
                    // closing dot, so letters C: and D: read " C, D." directly after "drive
                    // letter(s)"; the line is left out when no volume had a letter.
                    if(!string.IsNullOrEmpty(eventLogRestore.VolumesMessage))
                        message = message + "Volume(s) restored with drive letter(s)" + eventLogRestore.VolumesMessage + Environment.NewLine;
                    // "Restore size" shows CompressedSize and "restored to" shows OriginalSize.
                    message = message + "Restore size " + eventLogRestore.CompressedSize + " (restored to " + eventLogRestore.OriginalSize + "). " + Environment.NewLine;

                    //set the information to the notification
                    eventId = 5102;
                    // A successful restore uses event id 5102; success with warnings makes it a
                    // Warning entry.
                    eventType = eventLogRestore.ResultType == ResultType.SuccessfulWithWarnings ? EventLogEntryType.Warning : EventLogEntryType.Information;
                    break;
                case ResultType.Failed:
                case ResultType.Aborted:                    
                    // The restore type reads "VHD" for virtual disk restores and "Virtual Machine"
                    // otherwise; Failed gives an Error entry and Aborted a Warning, both with id
                    // 5103.
                    string restoreType = eventLogRestore.IsRestoreToVirtualDisks ? "VHD" : "Virtual Machine";
                    message += eventLogRestore.ResultType == ResultType.Failed ? "Failed" : "Aborted";
                    message += Environment.NewLine;
                    message = message + "Restore type: " + restoreType + Environment.NewLine;
                    message = message + eventLogRestore.ErrorInfo + Environment.NewLine;

                    //set the information to the notification
                    eventId = 5103;
                    eventType = eventLogRestore.ResultType == ResultType.Failed ? EventLogEntryType.Error : EventLogEntryType.Warning;
                    break;                
            }
            //append extra info
            message += isAos ? "Offsite Restore " : "Restore ";
            message = message + "operation started at: " + eventLogRestore.StartTimestamp;
            if (eventLogRestore.ResultType == ResultType.Successful || eventLogRestore.ResultType == ResultType.SuccessfulWithWarnings)
            {
                message = message + " (Duration: " + eventLogRestore.Duration + ")";
            }
            WriteToEventLog(message, eventType, eventId);
        }

        /// <summary>
        /// The provider holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose ()
        {
            // NOP
        }
        #endregion

        #region Privates

        /// <summary>
        /// Writes an event to the Application Event log
        /// </summary>
        /// <param name="Message">Message to write in the event log</param>
        /// <param name="Type">Event type (Information, Warning, Error)</param>
        /// <param name="EventID">Event Id</param>        
        private void WriteToEventLog (string Message, EventLogEntryType Type, int EventID)
        {
            // Checking for the source, creating it and writing all sit inside this try, so any
            // exception, such as lacking the rights to register a source, is logged through Logger
            // and swallowed; a failed entry never reaches the backup or restore flow that called
            // in.
            try
            {
                // Create the source, if it does not already exist.
                if (!EventLog.SourceExists("Lannoto Physical Server Backup"))
                {
                    // Registers the fixed source name under the Application log so the write below
                    // has a source to use.
                    EventLog.CreateEventSource("Lannoto Physical Server Backup", "Application");
                }               
                // Message, Type and EventID come from the two public builders above.
                EventLog.WriteEntry("Lannoto Physical Server Backup", Message, Type, EventID);
            }
            catch (Exception e)
            {
                Logger.Error("WriteToEventLog error", e, this);
            }
        }
        #endregion
    }
}
