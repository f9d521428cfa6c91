/*
 * REST response that extends BaseResponse with a single VmBackupSettingsData object rather than a
 * list.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class VirtualMachineSettingsResponse : BaseResponse
  {
    [DataMember]
    public VmBackupSettingsData VirtualMachineSettings { get; set; }
  }
}
