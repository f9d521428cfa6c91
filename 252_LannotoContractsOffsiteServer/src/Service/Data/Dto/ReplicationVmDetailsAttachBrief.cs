/*
 * Extends the target-operation request with the version time to attach and the source VM name; its
 * base lists it as a known type.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReplicationVmDetailsAttachBrief : ReplicationVmDetailsTargetOperationBrief
    {
        [DataMember(Name = "attachVersion")]
        public DateTime AttachVersion { get; set; }

        [DataMember(Name = "sourceVmName")]
        public string SourceVmName { get; set; }
    }
}
