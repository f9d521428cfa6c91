/*
 * Adds nothing to BaseResponse, so a job start reports only success or error.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class StartJobResponse : BaseResponse
	{
	}
}
