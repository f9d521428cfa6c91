using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Physical-server reply reporting whether the host could be reached. The result travels in
    /// PhysicalServerHostConnectionStatusResponse, in both blocking and asynchronous form.
    /// </summary>
    public interface IHostManagementReplies
    {
        /// <summary>
        /// Reply to the instruction to test connectivity to the host.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="physicalServerHostConnectionStatusResponse">Response of the request.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToTestHypervisorConnectivity(InstructionContext instructionContext,
            PhysicalServerHostConnectionStatusResponse physicalServerHostConnectionStatusResponse);

        /// <summary>
        /// Reply to the instruction to test connectivity to the host.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="physicalServerHostConnectionStatusResponse">Response of the request.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToTestHypervisorConnectivityAsync(
            InstructionContext instructionContext, PhysicalServerHostConnectionStatusResponse physicalServerHostConnectionStatusResponse);
    }
}
