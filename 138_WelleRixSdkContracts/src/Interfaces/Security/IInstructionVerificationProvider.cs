/*
 * Declares a yes-or-no check of an instruction's authority, generic over the instruction type.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Security
{
    public interface IInstructionVerificationProvider<T>
    {
        bool IsInstructionAuthorityVerified(T instruction);
    }
}
