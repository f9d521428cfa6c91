/*
 * Agent-wide settings for update checks, subscription sync, and first-backup and
 * start-from-scratch state of the primary and secondary locations.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class SystemSettings
    {
        /// <summary>
        /// Both timestamps are set to the current UTC time at construction, and both locations
        /// start flagged as first backups.
        /// </summary>
        public SystemSettings()
        {
            CheckForFutureUpdates = true;
            Wait7DaysBeforeCheck = false;
            IsFirstPrimaryBackup = true;
            IsFirstSecondaryBackup = true;
            IsPrimaryStartFromScratchDetected = false;
            IsSecondaryStartFromScratchDetected = false;
            LastCheckForUpdate = DateTime.UtcNow;
            LastSubscriptionUsageSync = DateTime.UtcNow;
        }

        private bool isPrimaryStartFromScratchDetected;
        public bool IsPrimaryStartFromScratchDetected
        {
            get { return isPrimaryStartFromScratchDetected; }
            set { isPrimaryStartFromScratchDetected = value; }
        }

        private bool isSecondaryStartFromScratchDetected;
        public bool IsSecondaryStartFromScratchDetected
        {
            get { return isSecondaryStartFromScratchDetected; }
            // Setting false clears SecondaryStartFromScratchDetails to an empty string. Details
            // assigned before the flag goes false are lost, so the details must be set after the
            // flag is set true.
            set
            {
                isSecondaryStartFromScratchDetected = value;
                if (value == false)
                {
                    this.SecondaryStartFromScratchDetails = string.Empty;
                }
            }
        }
        public string SecondaryStartFromScratchDetails { get; set; }
        public bool CheckForFutureUpdates { get; set; }
        public bool Wait7DaysBeforeCheck { get; set; }
        public DateTime LastCheckForUpdate { get; set; }
        public DateTime LastSubscriptionUsageSync { get; set; }

        public bool IsFirstPrimaryBackup { get; set; }

        public bool IsFirstSecondaryBackup { get; set; }

        /// <summary>
        /// Defaults to false, since the constructor does not set it.
        /// </summary>
        public bool ResyncAllNeeded { get; set; }
    }
}
