/*
 * Carries a status code and message from an internet connection check; both are serialised as data
 * members.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Support
{
	[DataContract]
	public class InternetConnectionResponse
	{
		[DataMember]
		public int Status { get; set; }

		[DataMember]
		public string Message { get; set; }
	}
}
