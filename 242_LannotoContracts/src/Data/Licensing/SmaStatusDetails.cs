/*
 * Serializable license status for one host: license ID, active flag, days left and renewal URL.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
	[DataContract]
	public class SmaStatusDetails
	{
		[DataMember]
		public string HostId { get; set; }
		[DataMember]
		public string LicenseId { get; set; }
		[DataMember]
		public bool Active { get; set; }
		/// <summary>
		/// A plain int, with no range enforced here.
		/// </summary>
		[DataMember]
		public int DaysLeft { get; set; }
		[DataMember]
		public string RenewalUrl { get; set; }
	}
}
