/*
 * Holds a key and IV pair; the constructor keeps the given arrays unchecked and uncopied.
 */
namespace Lannoto.Common.Cryptography.Contracts.Data
{
    public class SymmetricParameters
    {
        public SymmetricParameters(byte[] key, byte[] iv)
        {
            Key = key;
            Iv = iv;
        }

        public byte[] Key { get; }
        public byte[] Iv { get; }
    }
}
