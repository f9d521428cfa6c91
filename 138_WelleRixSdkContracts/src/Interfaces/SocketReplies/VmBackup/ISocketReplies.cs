using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System.Threading.Tasks;

// ReSharper disable CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.VmBackup
{
    /// <summary>
    /// Reply surface for VM backup agents, which here consists only of the failure reply. Any
    /// instruction result must therefore go back as an ErrorNotificationBrief through this
    /// interface.
    /// </summary>
    public interface ISocketReplies
    {
        /// <summary>
        /// A reply to indicate that the attempted operation resulted in a failure.
        /// </summary>
        /// <param name="instructionContext">Context of the reply.</param>
        /// <param name="errorNotificationBrief">Description of the error.</param>
        /// <returns>A result to indicate if the reply was processed successfully.</returns>
        CloudReturnResult ReplyWithFailure(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief);

        /// <summary>
        /// A reply to indicate that the attempted operation resulted in a failure.
        /// </summary>
        /// <param name="instructionContext">Context of the reply.</param>
        /// <param name="errorNotificationBrief">Description of the error.</param>
        /// <returns>A result to indicate if the reply was processed successfully.</returns>
        Task<CloudReturnResult> ReplyWithFailureAsync(InstructionContext instructionContext,
            ErrorNotificationBrief errorNotificationBrief);
    }
}
