/*
 * Defines the reply to a backup location check: it takes the InstructionContext given with
 * OnVerifyBackupLocation and returns a CloudReturnResult.
 */
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Baas
{
    public interface IBackupLocationReplies
    {
        /// <summary>
        /// The blocking and Task forms take the same arguments.
        /// </summary>
        CloudReturnResult ReplyToVerifyBackupLocation(InstructionContext instructionContext, VerifyBackupLocationResponse verifyBackupLocationResponse);
        Task<CloudReturnResult> ReplyToVerifyBackupLocationAsync(InstructionContext instructionContext, VerifyBackupLocationResponse verifyBackupLocationResponse);
    }
}
