/*
 * VMware settings: SSL thumbprint retrieval mode switch, VDDK managed process mode and default
 * extra config use.
 */
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IVmwareControllerOptions : IOptions
    {
        bool ForceVShpere65SslThumbprintRetrievalMode { get; }
        VddkManagedProcessMode VddkManagedProcessMode { get; }
        bool UseDefaultExtraConfig { get; }
    }
}
