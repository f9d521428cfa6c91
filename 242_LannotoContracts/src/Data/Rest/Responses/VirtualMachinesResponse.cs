/*
 * REST response that extends BaseResponse with a serializable list of VirtualMachine entries,
 * exposed as VirtualMachines.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class VirtualMachinesResponse : BaseResponse
  {
    [DataMember]
    public List<VirtualMachine> VirtualMachines { get; set; }
  }
}
