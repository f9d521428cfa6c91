/*
 * Per-disk restore description: stream length and sector size, local VHD and restore paths, SCSI
 * bus and LUN, and saved volume details.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Controllers
{
	using System.Collections.Generic;

	public class DiskSpecificRestoreDetails
	{
		public string DiskIdentifier { get; set; }

		public long StreamLength { get; set; }

		public int SectorSize { get; set; }

		public string LocalVhdPath { get; set; }

		public string RestorePath { get; set; }

		public int ScsiBus { get; set; }

		public int ScsiLun { get; set; }

		public List<SavedVolumeDetails> VolumeDetails { get; set; }
	}
}
