/*
 * Returns an installation id on top of the base error fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class InstallationIdResponse : BaseResponse
	{
		[DataMember]
		public string InstallationId { get; set; }
	}
}
