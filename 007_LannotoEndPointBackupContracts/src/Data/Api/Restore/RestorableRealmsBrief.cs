/*
 * Describes one realm's entity details and its encryption flags for a restore.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class RestorableRealmsBrief
	{
		public bool IsEncrypted { get; set; }

		public bool RequireEncryptionKey { get; set; }

		public string EntityDetails { get; set; }
	}
}
