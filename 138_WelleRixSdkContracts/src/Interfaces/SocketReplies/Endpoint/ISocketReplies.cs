using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint
{
    /// <summary>
    /// Combined reply surface for a workstation agent. An implementer must provide every reply of
    /// all the base interfaces plus the generic failure reply. ReplyWithFailure is the path for any
    /// instruction that could not be carried out, whatever its kind.
    /// </summary>
    public interface ISocketReplies : IConfigurationReplies, IDriveManagementReplies, IInstallationReplies, ILicensingReplies, IOperationReplies,
        IReportingReplies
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
        Task<CloudReturnResult> ReplyWithFailureAsync(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief);
    }
}
