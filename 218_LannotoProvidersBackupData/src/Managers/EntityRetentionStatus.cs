namespace Lannoto.Providers.BackupData.Managers
{
    internal enum EntityRetentionStatus
    {
        /// <summary>
        /// Zero is the default enum value, so an unset status reads as PendingDelete.
        /// </summary>
        PendingDelete = 0,
        /// <summary>
        /// The name the history manager reads the stored status back under: the same status, so
        /// an entity marked PendingDelete reads as being deleted.
        /// </summary>
        Deleted = PendingDelete,
    }
}
