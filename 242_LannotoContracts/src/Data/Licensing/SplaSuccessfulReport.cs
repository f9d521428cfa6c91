/*
 * Marks a licence report as done for a month and year, with an ID that satisfies IIdentifiable.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
	[DataContract]
	public class SplaSuccessfulReport : IIdentifiable
	{
		[DataMember]
		public string ID { get; set; }

		[DataMember]
		public string LicenseKey { get; set; }

		/// <summary>
		/// ReportMonth and ReportYear are plain ints with no range check here.
		/// </summary>
		[DataMember]
		public int ReportMonth { get; set; }

		[DataMember]
		public int ReportYear { get; set; }
	}
}
