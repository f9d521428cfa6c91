/*
 * Reasons something is unavailable, with Available (0) meaning no reason; each alias below reuses
 * one of the values 0 to 4.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public enum UnavailableReason
    {
        Available,
        DeletedByRetention,
        MissingRealmId,
        EncrpytionKeyChanged,
        BackupLocationChanged,
        TimedOut = 5,
        // Names the result store uses for the same reasons.
        NotUnavailable = Available,
        /// <summary>
        /// Enum.ToString on a shared value may return any of its names, and a switch cannot list
        /// two names that have one value.
        /// </summary>
        NoReason = Available,
        Missing = DeletedByRetention,
        MissingDueToRealmChange = MissingRealmId,
        MissingDueToEncryptionChange = EncrpytionKeyChanged,
        MissingDueToBackUpLocationChange = BackupLocationChanged,
        BackupRealmIdUnavailable = MissingRealmId,
        BackupEncryptionUnavailable = EncrpytionKeyChanged,
        BackupLocationUnavailable = BackupLocationChanged
    }
}
