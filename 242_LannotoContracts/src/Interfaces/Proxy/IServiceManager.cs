/*
 * Declares building a service and unloading it, with no arguments or results.
 */
namespace Lannoto.Contracts.Interfaces.Proxy
{
    public interface IServiceManager
    {
        void BuildService();
        void UnloadService();
    }
}
