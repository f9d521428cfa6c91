/*
 * Settings for a restore: target VM name, memory and host, version timestamp, decryption key,
 * source location, disk and volume selection, and optional mapping of disk results onto physical
 * disk numbers.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Controllers
{
	using System;
	using System.Collections.Generic;

	using Lannoto.Common.Encryption;
	using Lannoto.Store.Contracts;
	using Lannoto.WindowsAgent.Contracts.Interfaces;
	using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

	public class RestoreParameters : ControllerParameters
	{		
		public int RestoreVmMemory { get; set; }
				
		public string RestoreVmName { get; set; }
				
		public Host RestoreToHost { get; set; }
				
		public string EntityDetails { get; set; }
				
		public Guid RealmId { get; set; }
				
		public DateTime VersionTimestamp { get; set; }
				
		public EncryptionKey DecryptionKey { get; set; }
				
		public ILocationDetails RestoreLocation { get; set; }

		public EntityIdentifier Entity { get; set; }

		public bool SkipCorrupted { get; set; }

		public bool CreateFixedDisk { get; set; }

		public List<int> DiskIndexes { get; set; }

		public List<string> ExcludedVolumes { get; set; }

		public bool RestoreToPhysicalDisk { get; set; }

		public List<KeyValuePair<DiskResult, int>> RestorePhysicalDiskMapping { get; set; }

		/// <summary>
		/// Both lists start empty rather than null, so callers can add to them or iterate without a
		/// null check; the other reference properties stay null until set.
		/// </summary>
		public RestoreParameters()
		{
			this.DiskIndexes = new List<int>();
			this.ExcludedVolumes = new List<string>();
		}
	}
}
