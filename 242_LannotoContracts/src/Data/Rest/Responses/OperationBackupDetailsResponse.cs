/*
 * REST response that extends BaseResponse with OperationBackupDetails entries, serialized under
 * the member name BackupReports.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class OperationBackupDetailsResponse : BaseResponse
  {
    [DataMember]
    public List<OperationBackupDetails> BackupReports { get; set; }
  }
}
