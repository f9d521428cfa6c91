/*
 * Gives read-only typed access to a host's network configuration, capabilities, DNS and routing
 * settings through the ExtensibleManagedObject base.
 */
using System;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	public class HostNetworkSystem : ExtensibleManagedObject
	{
		/*
		 * Managed Properties
		 */
		public HostNetCapabilities capabilities => GetProperty<HostNetCapabilities>("capabilities");

		/// <summary>
		/// These getters return whatever GetProperty yields, null included, with none of the
		/// throw-on-absence checks other wrappers use.
		/// </summary>
		public HostIpRouteConfig consoleIpRouteConfig => GetProperty<HostIpRouteConfig>("consoleIpRouteConfig");

		public HostDnsConfig dnsConfig => GetProperty<HostDnsConfig>("dnsConfig");

		public HostIpRouteConfig ipRouteConfig => GetProperty<HostIpRouteConfig>("ipRouteConfig");

		public HostNetworkConfig networkConfig => GetProperty<HostNetworkConfig>("networkConfig");

		public HostNetworkInfo networkInfo => GetProperty<HostNetworkInfo>("networkInfo");

		public HostNetOffloadCapabilities offloadCapabilities => GetProperty<HostNetOffloadCapabilities>("offloadCapabilities");

		/*
		 * Constructors
		 */
		public HostNetworkSystem(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// The base constructor accepts HostNetworkSystem among many types, and this check
			// narrows it to that single type.
			if (mor.type != "HostNetworkSystem")
				throw new InvalidCastException("HostNetworkSystem");
		}
	}
}
