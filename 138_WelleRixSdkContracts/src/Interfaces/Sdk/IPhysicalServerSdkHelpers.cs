/*
 * Declares reading the client and entity ids and a registration check.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IPhysicalServerSdkHelpers
    {
        string RetrieveClientId();

        string RetrieveEntityId();

        bool IsRegistered();
    }
}
