/*
 * Wraps a list of virtual machine references for one batch request. The list is null until a
 * caller assigns it.
 */
namespace Lannoto.Contracts.Dto.Rest
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class BatchOperationData
    {
        #region Members
        [DataMember]
        public List<string> LannotoVirtualMachineRefs { get; set; }
        #endregion
    }
}
