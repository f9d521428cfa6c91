using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Physical-server acknowledgement that a license key instruction was handled. No payload is
    /// sent back beyond the instruction context.
    /// </summary>
    public interface ILicensingReplies
    {
        /// <summary>
        /// Reply to the instruction to set the license key.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToSetLicenseKey(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to set the license key.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToSetLicenseKeyAsync(InstructionContext instructionContext);
    }
}
