/*
 * Wraps support contact data in a response with a status code and message, with the phone numbers,
 * email addresses and KBQs nested in SupportInfoResponseData.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Support
{
	[DataContract]
	public class SupportInfoResponse
	{
		[DataMember]
		public int Status { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public SupportInfoResponseData Data { get; set; }
	}

	/// <summary>
	/// With no initializers, any list missing from the payload stays null.
	/// </summary>
	[DataContract]
	public class SupportInfoResponseData
	{
		[DataMember]
		public List<string> TelNumbers { get; set; }

		[DataMember]
		public List<string> EmailAddresses { get; set; }

		[DataMember]
		public List<string> KBQs { get; set; }
	}
}
