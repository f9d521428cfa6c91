/*
 * Carries an OperationHistoryFilter. With no constructor, InstructionType stays at the enum's
 * default unless the caller sets it.
 */
using System;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.History;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable()]
    [DataContract]
    public class OperationHistoryInstruction : BaseInstruction
    {
        [DataMember]
        public OperationHistoryFilter Filters { get; set; }
    }
}
