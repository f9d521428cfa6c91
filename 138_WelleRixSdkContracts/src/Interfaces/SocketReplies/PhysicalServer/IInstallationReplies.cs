using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Physical-server replies for installation. Starting an installation only acknowledges the
    /// instruction. Retrieving machine details returns a PhysicalServerMachineDetails object.
    /// </summary>
    public interface IInstallationReplies
    {
        /// <summary>
        /// Reply to the instruction to start the installation.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToStartInstallation(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to start the installation.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToStartInstallationAsync(InstructionContext instructionContext);

        /// <summary>
        /// Reply to the instruction to retrieve the machine details.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="physicalServerMachineDetails">Response of the request.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveMachineDetails(InstructionContext instructionContext,
            PhysicalServerMachineDetails physicalServerMachineDetails);

        /// <summary>
        /// Reply to the instruction to retrieve the machine details.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="physicalServerMachineDetails">Response of the request.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveMachineDetailsAsync(InstructionContext instructionContext,
                                                                   PhysicalServerMachineDetails physicalServerMachineDetails);
    }
}
