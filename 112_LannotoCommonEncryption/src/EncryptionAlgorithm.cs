namespace Lannoto.Common.Encryption
{
    public enum EncryptionAlgorithm : ushort
    {
        None = 0,
        Aes256 = 1,
    }
}
