/*
 * Request carrying one encryption key value to be tested.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class TestEncryptionKeyBrief
    {
        public string encryptionKey { get; set; }

    }
}
