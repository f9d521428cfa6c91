/*
 * Holds a symmetric key and an initialisation vector behind ISymmetricParameters. The arrays are
 * stored by reference, so later changes by the caller show through.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces;

namespace Lannoto.EndPointBackup.Contracts.Data.Cryptography
{
	public class SymmetricParameters : ISymmetricParameters
	{
		public SymmetricParameters(byte[] initializationVector, byte[] key)
		{
			this.InitializationVector = initializationVector;
			this.Key = key;
		}

		public byte[] InitializationVector { get; set; }

		public byte[] Key { get; set; }
	}
}
