/*
 * Wraps a host network system managed object, exposing its capabilities, routing, DNS, network
 * configuration and offload capabilities as properties. None of these properties is cached: each
 * read calls GetProperty again with the matching property name and nothing is stored on the
 * instance.
 */
using System;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
    public class HostNetworkSystem : ExtensibleManagedObject
    {
        public HostNetCapabilities capabilities => this.GetProperty<HostNetCapabilities>("capabilities");
        public HostIpRouteConfig consoleIpRouteConfig => this.GetProperty<HostIpRouteConfig>("consoleIpRouteConfig");
        public HostDnsConfig dnsConfig => this.GetProperty<HostDnsConfig>("dnsConfig");
        public HostIpRouteConfig ipRouteConfig => this.GetProperty<HostIpRouteConfig>("ipRouteConfig");
        public HostNetworkConfig networkConfig => this.GetProperty<HostNetworkConfig>("networkConfig");
        public HostNetworkInfo networkInfo => this.GetProperty<HostNetworkInfo>("networkInfo");
        public HostNetOffloadCapabilities offloadCapabilities => this.GetProperty<HostNetOffloadCapabilities>("offloadCapabilities");

        public HostNetworkSystem(ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Only the exact type string "HostNetworkSystem" is accepted; any other reference type
            // fails with InvalidCastException after the base constructor has run.
            if (mor.type != "HostNetworkSystem")
                throw new InvalidCastException("HostNetworkSystem");
        }

    }
}
