/*
 * Reports whether the current OS is supported, names that OS, and says whether TLS 1.2 is
 * available.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
	public class OsSupportedBrief
	{
		public bool OsSupported { get; set; }

		public string CurrentOs { get; set; }

		public bool IsTls12Supported { get; set; }
	}
}
