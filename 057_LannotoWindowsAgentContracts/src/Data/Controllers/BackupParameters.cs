/*
 * Settings handed to a disk backup controller: retention, bandwidth cap, full-scan and full-backup
 * switches, encryption key, disks and volumes to include or skip, and the target realm and entity.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Controllers
{
	using System;
	using System.Collections.Generic;

	using Lannoto.Common.Encryption;
	using Lannoto.Store.Contracts;
	using Lannoto.WindowsAgent.Contracts.Interfaces;

	public class BackupParameters : ControllerParameters
	{
		public int RetentionDays;

		public int maxKiloBitsPerSecond;

		public bool IsFirstBackup;

		public bool EnforceFullScan;

		public bool EnforceFullBackup;

		public EncryptionKey EncryptionKey;

		public List<int> DiskIndexes;

		public List<string> ExcludedVolumes;

		public Guid RealmId;

		public EntityIdentifier Entity;

		public bool ConcurrentWrites;

		public BackupParameters()
		{
			// Retention defaults to -1, so an unset value can be told apart from zero.
			this.RetentionDays = -1;
		}
	}
}
