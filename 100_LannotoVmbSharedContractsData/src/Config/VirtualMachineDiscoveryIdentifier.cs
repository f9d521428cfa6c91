/*
 * Lightweight identity of a discovered virtual machine. It renders itself for logging through
 * RenderTo.
 */
using Lannoto.Common.Tracing.Formatters;
using System.Collections.Generic;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    public class VirtualMachineDiscoveryIdentifier : IVirtualMachineDiscoveryIdentifier, IRenderableAsProperties
    {
        public string ID { get; set; }
        public string HostId { get; set; }
        public string LicenseId { get; set; }
        public string VirtualMachineSystemId { get; set; }
        public string VirtualMachineName { get; set; }
        public VirtualMachineType VirtualMachineType { get; set; }

        /// <summary>
        /// Writes five keys, overwriting any existing ones. VirtualMachineType is not rendered.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["ID"] = ID;
            props["VirtualMachineSystemId"] = VirtualMachineSystemId;
            props["VirtualMachineName"] = VirtualMachineName;
            props["HostId"] = HostId;
            props["LicenseId"] = LicenseId;
        }
    }
}
