/*
 * Returns the file id for a started upload.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class StartFileUploadResponse : BaseResponse
	{
		[DataMember]
		public string FileId { get; set; }
	}
}
