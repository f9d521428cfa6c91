/*
 * Holds the access key used to authenticate endpoint backup.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class EndpointBackupAuthenticationDetailsBrief
	{
		public string AccessKey { get; set; }
	}
}
