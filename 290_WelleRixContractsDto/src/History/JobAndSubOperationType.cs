/*
 * Pairs a job operation type with an optional sub-operation type, where a null Value leaves the
 * sub-operation unset.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.History
{
    [DataContract]
    public class JobAndSubOperationType
    {
        [DataMember]
        public JobOperationType Key { get; set; }
        [DataMember]
        public JobSubOperationType? Value { get; set; }
    }
}
