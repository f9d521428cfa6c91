// Stands in for Topshelf: the settings of the host, and the factory that builds a service from them.
namespace Topshelf.Runtime
{
    public interface HostSettings
    {
        string Name { get; }

        string DisplayName { get; }
    }

    public delegate T ServiceFactory<T>(HostSettings settings);
}
