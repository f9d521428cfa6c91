/*
 * Settings for an offsite copy: realm creation and reset permissions, whether the primary backup
 * is encrypted, retention, corruption detail, server details and key.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Controllers
{
	using Lannoto.Common.Encryption;

	public class OffsiteCopyParameters : ControllerParameters
	{
		public bool CanCreateRealm { get; set; }

		public bool ResetPermissionGranted { get; set; }

		public bool IsPrimaryBackupEncrypted { get; set; }

		public int RetentionDays { get; set; }

		public string ResetCorruptionDetail { get; set; }

		public AosServerDetails AosServerDetails { get; set; }

		public EncryptionKey EncryptionKey { get; set; }
	}
}
