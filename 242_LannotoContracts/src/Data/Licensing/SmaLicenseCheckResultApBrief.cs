/*
 * Serializable result of a license check: a list of license summaries and a renewal URL.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
	[DataContract]
	public class SmaLicenseCheckResultApBrief
	{
		public SmaLicenseCheckResultApBrief()
		{
			// Runs for new instances only, because DataContractSerializer skips constructors on
			// deserialization.
			Licenses = new List<SmaLicenseApBrief>();
		}

		[DataMember]
		public List<SmaLicenseApBrief> Licenses { get; set; }

		[DataMember]
		public string RenewalUrl { get; set; }
	}
}
