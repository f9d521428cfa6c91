/*
 * Wraps a single master encryption key as one string.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class MasterEncryptionKeyBrief
    {
        public string Key { get; set; }
    }
}
