// Stands in for Topshelf: a service that the host starts and stops.
namespace Topshelf
{
    public interface ServiceControl
    {
        bool Start(HostControl hostControl);

        bool Stop(HostControl hostControl);
    }

    /// <summary>The host that runs a service, handed to its start and stop.</summary>
    public interface HostControl
    {
    }
}
