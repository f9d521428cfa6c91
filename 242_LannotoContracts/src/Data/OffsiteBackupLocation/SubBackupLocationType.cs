/*
 * Identifies the storage service behind a backup location; Unknown is zero, the default.
 */
namespace Lannoto.Contracts.Data.OffsiteBackupLocation
{
    public enum SubBackupLocationType
    {
        Unknown,
        Azure,
        Wasabi,
        AmazonS3,
        WelleRix,
        ObjectStorage,
        S3Block
    }
}
