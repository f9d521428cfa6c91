/*
 * Holds the initialization vector and key arrays used for symmetric cryptography parameters.
 */
using Lannoto.Contracts.Interfaces.JsonWebToken;

namespace Lannoto.Contracts.Data.Cryptography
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
