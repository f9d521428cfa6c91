namespace Lannoto.Constants.BackupAgent
{
    /// <summary>
    /// How a backup agent resends the job history and errors that it could not hand to the agent
    /// (this build's values; the first commit does not hold them).
    /// </summary>
    public static class JobArchivedSync
    {
        /// <summary>
        /// Seconds between two resends.
        /// </summary>
        public static int HeartbeatFreqencyInSeconds = 300;

        /// <summary>
        /// At most this many jobs, and this many errors, go in one resend.
        /// </summary>
        public static int JobSyncRecordLimit = 100;
    }
}
