/*
 * Holds one session's progress state: the user, host, VM and file being worked on, timing and
 * bandwidth markers, and the BackupProgressReport it owns.
 */
using System;
using Lannoto.Contracts.BackupServer.Data.Protocol;

namespace Lannoto.Contracts.BackupServer.Data.Progress
{
    public class ProgressSession
    {
        public ProgressSessionType SessionType { get; set; }
        public string UserId { get; set; }

        /// <summary>
        /// Id of the session that triggered this progress session, as defined in the <see cref="Session"/> object.
        /// </summary>
        public string SessionId { get; set; }
        public string Host { get; set; }
        public string VirtualMachineId { get; set; }
        public string FileId { get; set; }
        public DateTime? LastFileOperationStart { get; set; }
        public DateTime? LastBandwidthCalculation { get; set; }
        public Int64 LastBandwidthCalculationOffset { get; set; }
        public BackupProgressReport ProgressReport { get; set; }

        public ProgressSession()
        {
            SessionType = ProgressSessionType.Backup;
            // Each session starts with its own idle report keyed by a fresh GUID. The type
            // defaults to Backup, and the timestamps stay null until set.
            ProgressReport = new BackupProgressReport { ProgressId = Guid.NewGuid().ToString() };
        }
    }
}
