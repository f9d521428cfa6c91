namespace Lannoto.Providers.BackupData.Managers
{
    internal enum EntityRetentionStatus
    {
        /// <summary>
        /// Zero is the default enum value, so an unset status reads as PendingDelete.
        /// </summary>
        PendingDelete = 0,
    }
}
