/*
 * Image file names used as icons for each kind of job operation, such as backup, restore,
 * retention, verification and sandbox restores.
 */
namespace Lannoto.UI.Service.Helpers
{
	public static class OperationIcon
	{
		public const string JobBackup = "command-redo-black-24.png";
		public const string JobRestore = "command-undo-black-24.png";
		public const string JobSeedToDisk = "data-export-black-24.png";
		public const string JobRetention = "date-black-24.png";
		/// <summary>
		/// The "static" suffix separates this waiting icon file from any other waiting image.
		/// </summary>
		public const string JobWaiting = "waiting-popup-black-24-static.png";
		public const string JobSkipped = "job-skip.png";
		public const string JobShadowCopy = "shadow-copy.png";
		public const string JobSandboxRestore = "sandbox-restore.png";
		public const string JobSandboxOffsiteRestore = "sandbox-offsite-restore.png";
		public const string JobVerification = "verification.png";
	}
}
