namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    /// <summary>
    ///     Under the theory that a Backup-Job session implies you have done a backup and therefore has only be
    ///     updated in the BackupJob pages.
    /// </summary>
    public class SystemSettingsBrief
    {
        /// <summary>
        /// Update check preferences and flags set when a backup has to start from scratch.
        /// </summary>
        public bool CheckForFutureUpdates { get; set; }

        public bool WaitSevenDaysBeforeCheck { get; set; }

        public bool IsFirstBackup { get; set; }

        /// <summary>
        /// Primary and secondary flags each have their own text member for the reason or details.
        /// </summary>
        public bool IsPrimaryStartFromScratchDetected { get; set; }

        public bool IsSecondaryStartFromScratchDetected { get; set; }

        public string PrimaryStartFromScratchReason { get; set; }

        public string SecondaryStartFromScratchDetails { get; set; }
    }
}
