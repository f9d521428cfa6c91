/*
 * Serializable pairing of a sequence name with an instruction brief, holding no behaviour.
 */
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using System;

namespace Lannoto.Providers.MspClient
{
    [Serializable]
    public class PendingInstruction
    {
        public string SequenceName { get; set; }

        public InstructionBrief Instruction { get; set; }
    }
}
