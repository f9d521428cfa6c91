namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// The kind of storage a backup location uses.
    /// </summary>
    public enum StorageMedium
    {
        Folder,
        Azure,
        AosV7,
        S3,
        // A network file system share.
        NFS
    }
}
