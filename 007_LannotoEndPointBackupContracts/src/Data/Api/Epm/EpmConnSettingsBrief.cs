/*
 * Holds the server address and access key used for an Epm connection.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.Epm
{
	public class EpmConnSettingsBrief
	{
		public string AccessKey { get; set; }

		public string ServerAddress { get; set; }
	}
}
