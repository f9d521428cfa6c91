/*
 * Declares generic storage of one previous infrastructure snapshot of type T, which can be read,
 * replaced or deleted.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Delta
{
    public interface IDeltaProvider<T>
    {
        T GetPreviousInfrastructure();

        void SaveNewInfrastructure(T data);

        void DeletePreviousInfrastructure();
    }
}
