/*
 * Report request holding a token, a virtual machine id, an integer filter, a top-count limit and a
 * date range.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	[DataContract]
	public class ReportData
	{
		[DataMember]
		public string Token { get; set; }

		[DataMember]
		public string VmDbId { get; set; }

		[DataMember]
		public int Filter { get; set; }

		[DataMember]
		public int GetTopCount { get; set; }

		/// <summary>
		/// Both range ends are strings, so this type does no date parsing.
		/// </summary>
		[DataMember]
		public string DateTimeFrom { get; set; }

		[DataMember]
		public string DateTimeTo { get; set; }
	}

}
