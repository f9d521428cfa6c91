namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
    public enum BackupLocationTypeBrief
    {
        /// <summary>
        /// Unknown is 0 and acts as the unset location type.
        /// </summary>
        Unknown,
        Local,
        Network,
        Server,
        DriveRotation,
        Cloud,
    }
}
