/*
 * Creates a log provider for a file path, and Release takes each one back.
 */
namespace Lannoto.Contracts.Interfaces.Logging
{
    public interface ILogProviderFactory
    {
        ILogProvider CreateLogProvider(string filePath);

        void Release(ILogProvider logProvider);
    }
}
