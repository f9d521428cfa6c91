namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    /// <summary>
    /// This type adds DriveRotation and Cloud on top of the values it shares with LocationType.
    /// </summary>
    public enum BackupLocationTypeBrief
    {
        Unknown = 0,
        Local = 1,
        Network = 2,
        Server = 3,
        DriveRotation = 4,
        Cloud = 5,
        BackupAgent = 6,
        // Local disks as storage history names them: internal and external drives.
        Internal = Local,
        External = Local
    }
}
