/*
 * Reports whether the server verified a completed file download.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class EndFileDownloadResponse : BaseResponse
	{
		[DataMember]
		public bool DownloadVerified { get; set; }
	}
}
