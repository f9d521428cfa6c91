/*
 * Turns a string into an obscured byte array and back within one process. ProtectMemory pads the
 * UTF-8 bytes to whole 16-byte blocks, with the last byte holding the pad length, then transforms
 * the array in place. UnprotectMemory reverses the transform in place and strips the padding.
 * Transform uses ProtectedMemory on Windows and otherwise AES-ECB with the per-process ProcessKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lannoto.EndPointBackup.Contracts.Data.Cryptography
{
	public static class ProtectedMemoryHandler
	{
		private static Encoding Encoding => Encoding.UTF8;

		public static byte[] ToByteArrayWithPadding(string input)
		{
			// Null, empty and whitespace-only input throw ArgumentNullException; ProtectMemory
			// lets a whitespace-only password reach this check.
			if (string.IsNullOrWhiteSpace(input)) throw new ArgumentNullException(nameof(input));
			byte[] bytesOfString = Encoding.GetBytes(input);
			// An exact multiple of 16 still gets a full extra block, so the pad length is always
			// between 1 and 16: 16 bytes become 32, ending in 15 zeros and then 16.
			if (bytesOfString.Length % 16 == 0)
			{
				IEnumerable<byte> padding = Enumerable.Repeat((byte)0, 15);
				return bytesOfString.Concat(padding).Concat(new byte[] { 16 }).ToArray();
			}

			// For example, "abc" is 3 bytes, so paddingAmount is 13: twelve zeros and a final 13
			// make 16 bytes.
			var paddingAmount = (byte)(16 - (bytesOfString.Length % 16));

			IEnumerable<byte> paddingString = Enumerable.Repeat<byte>(0, paddingAmount - 1);
			return bytesOfString.Concat(paddingString).Concat(new byte[] { paddingAmount }).ToArray();
		}

		public static string FromByteArrayWithPadding(byte[] input)
		{
			if (input == null) throw new ArgumentNullException(nameof(input));
			// The pad length comes from the last byte, and only the bytes before the padding are
			// decoded; the zero pad bytes are not checked, and an empty array makes Last throw.
			byte paddingAmount = input.Last();
			int lengthOfRealArray = input.Length - paddingAmount;
			var bytesToBeActuallyConverted = new byte[lengthOfRealArray];
			Array.Copy(input, bytesToBeActuallyConverted, lengthOfRealArray);
			return Encoding.GetString(bytesToBeActuallyConverted);
		}

		public static byte[] ProtectMemory(string password)
		{
			// A null or empty password gives null, which UnprotectMemory maps back to null.
			if (string.IsNullOrEmpty(password))
			{
				return null;
			}
			var input = ToByteArrayWithPadding(password);
			// Transform changes input in place, so the array returned is the padded buffer itself.
			Transform(input, true);
			return input;
		}

		public static string UnprotectMemory(byte[] protectedMemory)
		{
			if (protectedMemory == null)
			{
				return null;
			}

			// The caller's array is changed in place and afterwards holds the padded plain bytes.
			Transform(protectedMemory, false);
			return FromByteArrayWithPadding(protectedMemory);
		}

		/// <summary>
		/// ProtectedMemory only runs on Windows; elsewhere (Mono) the array is encrypted in place
		/// with a key made once per process, which keeps the same-process scope.
		/// </summary>
		private static void Transform(byte[] data, bool protect)
		{
			// Both branches need a length that is a multiple of 16, which ToByteArrayWithPadding
			// guarantees.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				if (protect) ProtectedMemory.Protect(data, MemoryProtectionScope.SameProcess);
				else ProtectedMemory.Unprotect(data, MemoryProtectionScope.SameProcess);
				return;
			}
			using (ICryptoTransform transform = protect ? ProcessKey.CreateEncryptor() : ProcessKey.CreateDecryptor())
			{
				byte[] result = transform.TransformFinalBlock(data, 0, data.Length);
				// Without padding, the output length matches the input, so copying it over data
				// completes the in-place change.
				Buffer.BlockCopy(result, 0, data, 0, data.Length);
			}
		}

		/// <summary>
		/// Static readonly, so one key is created at class initialisation and reused for the life
		/// of the process.
		/// </summary>
		private static readonly Aes ProcessKey = CreateProcessKey();

		private static Aes CreateProcessKey()
		{
			// Aes.Create supplies a random key; ECB needs no IV, and PaddingMode.None leaves block
			// alignment to the caller.
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			return aes;
		}
	}
}
