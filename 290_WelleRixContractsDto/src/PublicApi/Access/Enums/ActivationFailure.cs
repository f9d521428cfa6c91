/*
 * Reasons an activation fails; values are implicit, so Inactive is 0.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Access.Enums
{
    public enum ActivationFailure
    {
        Inactive,
        InvalidToken,
        AlreadyActivated
    }
}
