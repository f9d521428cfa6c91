/*
 * Holds the update-check, first-backup and start-from-scratch flags, together with the times of
 * the last update check and the last usage sync. The secondary start-from-scratch flag is paired
 * with a details string that is cleared whenever the flag is set to false.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class SystemSettings
    {
        public bool CheckForFutureUpdates { get; set; }
        public bool Wait7DaysBeforeCheck { get; set; }
        public bool IsFirstPrimaryBackup { get; set; }
        public bool IsFirstSecondaryBackup { get; set; }
        public bool ResyncAllNeeded { get; set; }

        private bool isPrimaryStartFromScratchDetected;

        public bool IsPrimaryStartFromScratchDetected
        {
            get => isPrimaryStartFromScratchDetected;
            set => isPrimaryStartFromScratchDetected = value;
        }

        private bool isSecondaryStartFromScratchDetected;

        public bool IsSecondaryStartFromScratchDetected
        {
            get => isSecondaryStartFromScratchDetected;
            // Setting false empties SecondaryStartFromScratchDetails, even when the flag was
            // already false; setting true leaves the details as they are.
            set
            {
                isSecondaryStartFromScratchDetected = value;
                if (value == false)
                {
                    SecondaryStartFromScratchDetails = string.Empty;
                }
            }
        }

        public string SecondaryStartFromScratchDetails { get; set; }
        public DateTime LastCheckForUpdate { get; set; }

        public DateTime LastSubscriptionUsageSync { get; set; }

        public SystemSettings()
        {
            CheckForFutureUpdates = true;
            Wait7DaysBeforeCheck = false;
            IsFirstPrimaryBackup = true;
            IsFirstSecondaryBackup = true;
            IsPrimaryStartFromScratchDetected = false;
            // Because this assignment goes through the setter, SecondaryStartFromScratchDetails
            // starts as an empty string rather than null.
            IsSecondaryStartFromScratchDetected = false;
            LastCheckForUpdate = DateTime.UtcNow;
            LastSubscriptionUsageSync = DateTime.UtcNow;
        }
    }
}
