/*
 * Serializable summary of one license: its ID, an optional expiry date and its key status.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Data.Licensing
{
	[DataContract]
	public class SmaLicenseApBrief
	{
		[DataMember]
		public string LicenseId { get; set; }
		/// <summary>
		/// Nullable, so a license with no expiry date serializes this as nil.
		/// </summary>
		[DataMember]
		public DateTime? ExpiryDate { get; set; }
		[DataMember]
		public LicensKeyStatus LicensKeyStatus { get; set; }
	}
}
