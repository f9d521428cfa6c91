/*
 * Declares reading the client and entity ids and a registration check.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IVmBackupSdkHelpers
    {
        string RetrieveClientId();

        string RetrieveEntityId();

        bool IsRegistered();
    }
}
