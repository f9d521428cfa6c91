/*
 * Picks the version to restore by realm Guid and timestamp, with the encryption key for that
 * version.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class RestoreVersionBrief
	{
		public Guid RealmId { get; set; }

		public DateTime Version { get; set; }

		public string EncryptionKey { get; set; }
	}
}
