namespace Lannoto.PhysicalBackup.Contracts.Data
{
    /// <summary>
    /// The members are implicitly numbered, so their order fixes the stored values.
    /// </summary>
    public enum UnavailableReason
    {
        Available,
        DeletedByRetention,
        MissingRealmId,
        EncrpytionKeyChanged,
        BackupLocationChanged
    }
}
