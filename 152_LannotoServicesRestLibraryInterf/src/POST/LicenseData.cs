/*
 * Pairs a host identifier with a signed key string for a license request.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	[DataContract]
	public class LicenseData
	{
		[DataMember]
		public string HostId { get; set; }

		[DataMember]
		public string SignedKey { get; set; }
	}
}
