/*
 * Declares reading the client and entity ids, without the IsRegistered check that the
 * product-specific helper interfaces add.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IHelpers
    {
        string RetrieveClientId();

        string RetrieveEntityId();
    }
}
