/*
 * The four port numbers used by the OBS services: control, bus, replication data and UI.
 */
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IOBSConfigOptions : IOptions
    {
        int ControlPort { get; }
        int BusPort { get; }
        int ReplicationDataPort { get; }
        int UiServicePort { get; }
    }
}
