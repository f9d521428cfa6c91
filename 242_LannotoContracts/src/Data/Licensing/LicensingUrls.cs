/*
 * Serializable set of licensing links: one buy URL and string-keyed maps of renew, upgrade and
 * add-seats URLs.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
	[DataContract]
	public class LicensingUrls
	{
		[DataMember]
		public string BuyLicenseUrl { get; set; }
		/// <summary>
		/// No constructor creates these dictionaries, so each map can be null.
		/// </summary>
		[DataMember]
		public Dictionary<string, string> RenewLicenseUrl { get; set; }
		[DataMember]
		public Dictionary<string, string> UpgradeLicenseUrl { get; set; }
		[DataMember]
		public Dictionary<string, string> AddSeatsUrl { get; set; }
	}
}
