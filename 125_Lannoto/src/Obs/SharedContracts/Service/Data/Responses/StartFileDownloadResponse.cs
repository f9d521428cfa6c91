/*
 * Describes a file ready to download: its id, length in bytes, block count and checksum.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class StartFileDownloadResponse : BaseResponse
	{
		[DataMember]
		public string FileId { get; set; }

		[DataMember]
		public long FileLength { get; set; }

		[DataMember]
		public long BlockCount { get; set; }

		[DataMember]
		public string Checksum { get; set; }
	}
}
