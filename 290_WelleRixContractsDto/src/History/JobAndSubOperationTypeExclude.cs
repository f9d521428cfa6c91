/*
 * Pairs a job operation type with an optional sub-operation type and an optional operation result;
 * a null Value or Result leaves that part unset.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.History
{
    [DataContract]
    public class JobAndSubOperationTypeExclude
    {
        [DataMember]
        public JobOperationType Key { get; set; }

        [DataMember]
        public JobSubOperationType? Value { get; set; }

        [DataMember]
        public OperationResult? Result { get; set; }
    }
}
