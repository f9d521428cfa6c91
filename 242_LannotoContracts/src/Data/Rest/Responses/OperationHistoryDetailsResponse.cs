/*
 * REST response that extends BaseResponse with OperationHistoryDetails entries, serialized under
 * the member name HistoryReports.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class OperationHistoryDetailsResponse : BaseResponse
  {
    [DataMember]
    public List<OperationHistoryDetails> HistoryReports { get; set; }
  }
}
