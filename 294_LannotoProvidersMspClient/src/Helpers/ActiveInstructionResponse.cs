/*
 * Pairs an instruction response with the time it was last marked active; the constructor only
 * stores the two values, and both properties stay settable afterwards.
 */
using System;
using WelleRix.Contracts.Dto.InstructionResponses;

namespace Lannoto.Providers.MspClient.Helpers
{
    public class ActiveInstructionResponse
    {
        public DateTime LastActiveTimestamp { get; set; }
        public InstructionResponse InstructionResponse { get; set; }

        public ActiveInstructionResponse(DateTime lastActiveTimestamp, InstructionResponse instructionResponse)
        {
            LastActiveTimestamp = lastActiveTimestamp;
            InstructionResponse = instructionResponse;
        }
    }
}
