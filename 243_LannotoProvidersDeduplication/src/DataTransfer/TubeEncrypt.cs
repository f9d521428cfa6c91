using System;
using System.Security.Cryptography;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeEncrypt : TubeConnector
	{
		private EncryptionKey _encryptionKey;

		[ThreadStatic]
		private static SymmetricAlgorithm s_algorithm;

		[ThreadStatic]
		private static RandomNumberGenerator s_rng;

		public TubeEncrypt(Tube innerTube, EncryptionKey encryptionKey)
			: base(innerTube)
		{
			_encryptionKey = encryptionKey;
		}

		protected override internal void OpenOnWorkerThread()
		{
			base.OpenOnWorkerThread();
			s_algorithm = _encryptionKey.CreateAlgorithm();
			s_rng = new RNGCryptoServiceProvider();
		}

		protected override internal void CloseOnWorkerThread()
		{
			base.CloseOnWorkerThread();
			if (s_algorithm != null)
			{
				s_algorithm.Clear();
				s_algorithm = null;
			}
			s_rng = null;
		}

		protected override void CloseSelf(Deadline deadline)
		{
			if (s_algorithm != null)
			{
				s_algorithm.Clear();
				s_algorithm = null;
			}
			base.CloseSelf(deadline);
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			if (block != null && block.NeedsTreatment)
			{
				// Generate a random initialization vector when the checksum is not available
				if (block.SharedBlock.PlaintextChecksum == null)
				{
					// It would be more elegant to vectorize this initialization vector into groups of 32 bits (int32) but it would mean:
					// - extra complexity in generation
					// - metadata extra complexity for deserialization, performance
					// 
					// Therefore for now we have the vector defined as a byte array of 4 elements
					block.EncryptionIV = new byte[4];
					s_rng.GetBytes(block.EncryptionIV);
				}
				else
				{
					// Here plain checksum is present so we can obtain an IV based on that.
					// This algorithm is deterministic, i.e. with same block checksum we have the same IntializationVector for the encryption
					block.EncryptionIV = new[]
					{
						(byte) (block.SharedBlock.PlaintextChecksum[14] ^ block.SharedBlock.PlaintextChecksum[00]),
						(byte) (block.SharedBlock.PlaintextChecksum[02] ^ block.SharedBlock.PlaintextChecksum[10]),
						(byte) (block.SharedBlock.PlaintextChecksum[07] ^ block.SharedBlock.PlaintextChecksum[05]),
						(byte) (block.SharedBlock.PlaintextChecksum[13] ^ block.SharedBlock.PlaintextChecksum[03])
					};
				}

				var initializationVector = s_algorithm.IV;
				Buffer.BlockCopy(block.EncryptionIV, 0, initializationVector, 0, 4);
				using (var encryptor = s_algorithm.CreateEncryptor(s_algorithm.Key, initializationVector))
				{
					block.Payload = encryptor.TransformFinalBlock(block.Payload, 0, block.Payload.Length);
				}
			}
		}
	}
}
