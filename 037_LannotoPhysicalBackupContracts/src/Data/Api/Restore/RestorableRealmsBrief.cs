/*
 * One restorable entry with its details text, and whether it is encrypted and needs a key.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestorableRealmsBrief
    {
        public bool IsEncrypted { get; set; }

        public bool RequireEncryptionKey { get; set; }

        public string EntityDetails { get; set; }
    }
}
