/*
 * Per-realm restore details: entity text, and whether the realm is encrypted and needs a new key.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class RestorableRealmDetails
    {
        public string EntityDetails { get; set; }

        public bool IsEncrypted { get; set; }

        public bool IsNewEncryptionKeyNeeded { get; set; }

    }
}
