/*
 * Defines two replies: a plain acknowledgement of the instruction raised through OnPushUpdate, and
 * a failure reply that carries an ErrorNotificationBrief.
 */
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Baas
{
    public interface ICmcReplies
    {
        CloudReturnResult ReplyToPushUpdate(InstructionContext instructionContext);
        Task<CloudReturnResult> ReplyToPushUpdateAsync(InstructionContext instructionContext);

        /// <summary>
        /// It takes no instruction-specific type, so it fits any InstructionContext whose handling
        /// failed.
        /// </summary>
        CloudReturnResult ReplyWithFailure(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief);
        Task<CloudReturnResult> ReplyWithFailureAsync(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief);
    }
}
