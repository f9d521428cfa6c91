/*
 * Serializable pairing of one license, its type and the names it is assigned to.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Data.Licensing
{
	[DataContract]
	public class LicenseAssignments
	{
		[DataMember]
		public string LicenseId { get; set; }

		[DataMember]
		public LicenseType Type { get; set; }

		/// <summary>
		/// A list of plain names, so duplicates are not rejected.
		/// </summary>
		[DataMember]
		public List<string> LicenseAssigneeNames { get; set; }
	}
}
