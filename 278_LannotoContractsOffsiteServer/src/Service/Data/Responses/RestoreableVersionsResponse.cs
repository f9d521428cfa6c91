/*
 * Response carrying a list of VirtualMachineRestoreDetails, the per-VM counterpart of the
 * entity-based restorable versions response.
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
