/*
 * Response carrying one restore description per virtual machine, alongside the inherited error
 * fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class RestoreableVersionsResponse : BaseResponse
    {
        [DataMember]
        public List<VirtualMachineRestoreDetails> RestoreDetails { get; set; }
    }
}
