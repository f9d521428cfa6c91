/*
 * REST response that extends BaseResponse with a serializable list of JobStatus entries, exposed
 * as Statuses.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class JobStatusesResponse : BaseResponse
  {
    [DataMember]
    public List<JobStatus> Statuses { get; set; }
  }
}
