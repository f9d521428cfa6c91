using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Combined reply surface for a physical-server agent. It aggregates every physical-server
    /// reply group and adds the generic failure reply. An implementer must cover all of them, with
    /// both the blocking and the asynchronous form of each.
    /// </summary>
    public interface ISocketReplies : IBackupSettingReplies, IHistoryReplies, IInstallationReplies, ILicensingReplies, IOperationReplies,
        IDriveManagementReplies, IHostManagementReplies, IReportingReplies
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
