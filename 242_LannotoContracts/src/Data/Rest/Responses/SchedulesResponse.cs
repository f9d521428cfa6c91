/*
 * REST response that extends BaseResponse with BackupSchedule entries, exposed as the
 * BackupSchedules list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class SchedulesResponse : BaseResponse
  {
    [DataMember]
    public List<BackupSchedule> BackupSchedules { get; set; }
  }
}
