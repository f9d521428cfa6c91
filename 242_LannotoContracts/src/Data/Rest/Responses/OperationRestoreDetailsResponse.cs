/*
 * REST response that extends BaseResponse with OperationRestoreDetails entries, serialized under
 * the member name RestoreReports.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class OperationRestoreDetailsResponse : BaseResponse
  {
    [DataMember]
    public List<OperationRestoreDetails> RestoreReports { get; set; }
  }
}
