/*
 * Declares writing any entity to a file path and reading it back as T.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Security
{
    public interface ISecurityProvider
    {
        void SerializeAndProtect<T>(T entity, string filePath);
        T UnprotectAndDeserialize<T>(string filePath);
    }
}
