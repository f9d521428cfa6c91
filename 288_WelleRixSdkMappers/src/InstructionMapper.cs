/*
 * Builds instruction replies and related objects from incoming instruction briefs. A brief becomes
 * a context that addresses the reply back to its sender and names the instruction being answered.
 * That context then yields either a success response carrying a serialized payload or a failure
 * response carrying an error brief. IsValid checks that the context holds the identifiers a reply
 * needs. Briefs can also be unpacked into a typed payload or copied field by field into a signed
 * brief.
 */
using System.Collections.Generic;
using System.Linq;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using WelleRix.Contracts.Dto.Instructions;
using Newtonsoft.Json;

namespace WelleRix.Sdk.Mappers
{
    public static class InstructionMapper
    {
        /// <summary>
        /// Success reply: only Payload is set and ResponseError is left unset, while the addressing
        /// fields are copied unchanged from the context.
        /// </summary>
        public static InstructionResponse ToInstructionReponse(this InstructionContext instructionContext, string serializedPayload)
        {
            return new InstructionResponse
            {
                Payload = serializedPayload,
                RespondToInstructionId = instructionContext.RespondToInstructionId,
                RespondToInstructionType = instructionContext.RespondToInstructionType,
                TargetClientId = instructionContext.TargetClientId,
                TargetClientType = instructionContext.TargetClientType,
                ResponseResult = ResponseResult.Success
            };
        }

        /// <summary>
        /// Failure reply: the same addressing as the success overload, but it carries the error
        /// brief instead of a payload and is marked Failed.
        /// </summary>
        public static InstructionResponse ToInstructionReponse(this InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief)
        {
            return new InstructionResponse
            {
                ResponseError = errorNotificationBrief,
                RespondToInstructionId = instructionContext.RespondToInstructionId,
                RespondToInstructionType = instructionContext.RespondToInstructionType,
                TargetClientId = instructionContext.TargetClientId,
                TargetClientType = instructionContext.TargetClientType,
                ResponseResult = ResponseResult.Failed
            };
        }

        public static bool IsValid(this InstructionContext instructionContext)
        {
            // Whitespace-only ids count as missing, so a context whose TargetClientId is " " is
            // invalid even though it is not empty.
            return !string.IsNullOrWhiteSpace(instructionContext.RespondToInstructionId) && !string.IsNullOrWhiteSpace(instructionContext.TargetClientId);
        }

        public static InstructionContext ToInstructionContext(this InstructionBrief instructionBrief, InstructionType instructionType)
        {
            // The roles swap here: the sender of the incoming brief becomes the target of the
            // reply, and the brief's own id becomes the id being answered.
            return new InstructionContext
            {
                RespondToInstructionId = instructionBrief.InstructionId,
                RespondToInstructionType = instructionType,
                TargetClientId = instructionBrief.SenderId,
                TargetClientType = instructionBrief.SenderType
            };
        }

        public static T ToInstruction<T>(this InstructionBrief instructionBrief)
        {
            // The payload is read as a JSON array of T and only its first element is returned, so
            // "[a,b]" gives a and "[]" gives default(T).
            return JsonConvert.DeserializeObject<List<T>>(instructionBrief.Payload).FirstOrDefault();
        }

        public static SignedInstructionBrief ToSignedInstruction(this InstructionBrief instruction)
        {
            return new SignedInstructionBrief
            {
                AccountId = instruction.AccountId,
                ClientId = instruction.ClientId,
                ClientType = instruction.ClientType,
                InstructionId = instruction.InstructionId,
                InstructionTopic = instruction.InstructionTopic,
                Payload = instruction.Payload,
                SenderId = instruction.SenderId,
                SenderType = instruction.SenderType
            };
        }
    }
}
