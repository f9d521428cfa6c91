/*
 * REST response that extends BaseResponse with a serializable list of ClosedSession entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class ClosedSessionsResponse : BaseResponse
  {
    [DataMember]
    public List<ClosedSession> ClosedSessions { get; set; }
  }
}
