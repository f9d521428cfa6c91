/*
 * Reports whether a completed upload was verified, together with the upload file checksum.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class EndFileUploadResponse : BaseResponse
	{
		[DataMember]
		public bool UploadVerified { get; set; }

		[DataMember]
		public string UploadFileChecksum { get; set; }
	}
}
