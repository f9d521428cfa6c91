using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint
{
    /// <summary>
    /// Storage-usage acknowledgement for workstation agents. It takes no payload, so only the
    /// instruction context goes back. This is a separate type from the physical-server interface of
    /// the same name despite identical members.
    /// </summary>
    public interface IReportingReplies
    {
        /// <summary>
        /// Reply to the instruction to request storage usage report.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRequestStorageUsageUpdate(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to request storage usage report.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRequestStorageUsageUpdateAsync(InstructionContext instructionContext);
    }
}
