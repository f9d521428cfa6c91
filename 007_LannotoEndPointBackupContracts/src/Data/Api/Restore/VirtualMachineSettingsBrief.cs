/*
 * Holds the name, RAM and location for a restored virtual machine and checks them.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class VirtualMachineSettingsBrief
	{
		public string Name { get; set; }

		public int Ram { get; set; }

		public LocationBrief Location { get; set; }

		public bool IsValid()
		{
			// Ram must be at least 32, so 31 fails and 32 passes; Location is only checked for
			// null, not with its own IsValid.
			return this.Location != null &&
				!string.IsNullOrWhiteSpace(this.Name) &&
				this.Ram >= 32;
		}
	}
}
