namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    /// <summary>
    /// Which template a notification is built from. The second group names the same templates as
    /// the jobs call them.
    /// </summary>
    public enum NotifType
    {
        Text,
        BackupSuccess,
        BackupFailed,
        RestoreSuccess,
        RestoreFailed,
        AosCopySuccess,
        AosCopyFailed,
        AosRestoreSuccess,
        AosRestoreFailed,
        TestEmail,
        BackupFailure = BackupFailed,
        RestoreFailure = RestoreFailed,
        OffsiteSuccess = AosCopySuccess,
        OffsiteFailure = AosCopyFailed,
        OffsiteRestoreSuccess = AosRestoreSuccess,
        OffsiteRestoreFailure = AosRestoreFailed,
        NotificationTest = TestEmail
    }
}
