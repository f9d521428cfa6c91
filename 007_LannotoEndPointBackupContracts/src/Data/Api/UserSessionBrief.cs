/*
 * Describes the signed-in session: the user's names, product version, machine, license, and
 * whether setup, a first backup and a restore have happened.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
	public class UserSessionBrief
	{
		public string Username { get; set; }

		public string DisplayName { get; set; }

		public string ProductVersion { get; set; }

		public string MachineName { get; set; }

		public bool IsConfigured { get; set; }

		public LicenseDetailsBrief LicenseInfo { get; set; }

		public bool FirstBackupDone { get; set; }

		public bool HasRestore { get; set; }
	}
}
