/*
 * Declares a single license-key reply as a synchronous CloudReturnResult method and an async Task
 * twin, both taking only the InstructionContext.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.InstructionResponses;

namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint
{
    public interface ILicensingReplies
    {
        CloudReturnResult ReplyToSetLicenseKey(InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToSetLicenseKeyAsync(InstructionContext instructionContext);
    }
}
