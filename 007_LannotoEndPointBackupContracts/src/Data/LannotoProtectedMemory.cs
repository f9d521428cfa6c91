/*
 * Keeps one secret string only in the protected byte form produced by ProtectedMemoryHandler and
 * turns it back into a string on each read. Null or empty input is stored as a shared empty array,
 * and reading that sentinel returns null, so an empty string round-trips as null.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.EndPointBackup.Contracts.Data.Cryptography;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class LannotoProtectedMemory
	{

		/// <summary>
		/// Shared sentinel, compared by reference in the getter to spot the no-secret state.
		/// </summary>
		private static readonly byte[] emptyProtectedData = new byte[0];
		[IgnoreDataMember]
		private byte[] protectedData;

		public LannotoProtectedMemory()
		{
			protectedData = emptyProtectedData;
		}

		public LannotoProtectedMemory(string password)
		{
			if (!string.IsNullOrEmpty(password))
			{
				protectedData = ProtectedMemoryHandler.ProtectMemory(password);
			}
			else
			{
				protectedData = emptyProtectedData;
			}
		}

		[IgnoreDataMember]
		public string SensitiveInfo
		{
			get
			{
				if (protectedData == null || protectedData == emptyProtectedData)
				{
					return null;
				}
				int count = protectedData.Length;
				// Unprotects a copy, so whatever the handler does to its buffer leaves the stored
				// bytes usable for later reads.
				var copy = new Byte[count];
				Array.Copy(protectedData, 0, copy, 0, count);
				return ProtectedMemoryHandler.UnprotectMemory(copy);
			}

			set
			{
				if (string.IsNullOrEmpty(value))
				{
					protectedData = emptyProtectedData;
				}
				else
				{
					protectedData = ProtectedMemoryHandler.ProtectMemory(value);
				}
			}
		}

	}
}
