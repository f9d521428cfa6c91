namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// These values are likely persisted; 6 is unused, so existing numbers must not be reused or
    /// changed.
    /// </summary>
    public enum BackupLocationType
    {
        Unknown = 0,
        Local = 1,
        Network = 2,
        Server = 3,
        DriveRotation = 4,
        Azure = 5,
        S3 = 7,
        AzureSas = 8,
        S3Immutable = 9,
        AzureImmutable = 10,
        WelleRixStorage,
        ScaleOut,
        WelleRixStorageV2,
        Wasabi,
        // The product's own cloud storage.
        Lannoto,
        // Appended for the override migrator (223), which names them.
        S3StandardIA,
        AzureArchive
    }
}
