/*
 * Holds the initialization vector and key for symmetric encryption. The constructor stores the
 * caller's arrays themselves, so later changes to those arrays show through here.
 */
using Lannoto.PhysicalBackup.Contracts.Interfaces;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cryptography
{
    public class SymmetricParameters : ISymmetricParameters
    {
        public SymmetricParameters(byte[] initializationVector, byte[] key)
        {
            InitializationVector = initializationVector;
            Key = key;
        }

        public byte[] InitializationVector { get; set; }

        public byte[] Key { get; set; }
    }
}
