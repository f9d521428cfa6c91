/*
 * Bundles the branding and product identity a user interface needs into one data contract: brand
 * and product codes, public keys for perpetual and subscription licenses, display names, support
 * and web page addresses, backup and profile folder names, and feature switches.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public class ProductBrandManagerBrief
	{
		[DataMember]
		public string BrandCode { get; set; }
		[DataMember]
		public string ProductCode { get; set; }
		[DataMember]
		public string PerpetualLicensePublicKey { get; set; }
		[DataMember]
		public string SubscriptionLicensePublicKey { get; set; }
		[DataMember]
		public string ProductName { get; set; }
		[DataMember]
		public string ShortProductName { get; set; }
		[DataMember]
		public string CompanyName { get; set; }
		[DataMember]
		public string SupportEmail { get; set; }
		/// <summary>
		/// Kept as a single string rather than a list, so any splitting into several prefixes is
		/// left to whoever reads it.
		/// </summary>
		[DataMember]
		public string AllowedDomainsPrefix { get; set; }
		[DataMember]
		public string CompanyWebpage { get; set; }
		[DataMember]
		public string SupportWebpage { get; set; }
		[DataMember]
		public string OnlineHelpWebpage { get; set; }
		[DataMember]
		public string BuyNowWebpage { get; set; }
		[DataMember]
		public string GetStartedWebpage { get; set; }
		[DataMember]
		public string UninstallWebpage { get; set; }
		[DataMember]
		public string BackupFolderName { get; set; }
		[DataMember]
		public string ProfileFolderName { get; set; }
		/// <summary>
		/// Plain booleans default to false when a sender omits them, so an absent flag reads as
		/// switched off.
		/// </summary>
		[DataMember]
		public bool VmWareEnabled { get; set; }
		[DataMember]
		public bool LannotoRmmAvailable { get; set; }
		[DataMember]
		public string LannotoRmmWebpage { get; set; }
	}
}
