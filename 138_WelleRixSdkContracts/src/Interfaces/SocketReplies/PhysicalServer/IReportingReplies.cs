using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Storage-usage acknowledgement for physical-server agents. It has the same members as the
    /// workstation interface of this name, but it is a distinct type.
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
