/*
 * REST response that extends BaseResponse with a serializable list of VirtualMachineRestoreDetails
 * entries, in a member of the same name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class VirtualMachineRestoreDetailsResponse : BaseResponse
  {
    [DataMember]
    public List<VirtualMachineRestoreDetails> VirtualMachineRestoreDetails { get; set; }
  }
}
