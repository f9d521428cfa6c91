using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>Represents the DistributedVirtualSwitch object.</summary>
	/// <remarks>
	/// <para>This managed object represents a distributed virtual switch. It is
	/// a top level entity within the inventory and has no parent. A
	/// distributed virtual switch provides the means for a set of hosts,
	/// managed by VirtualCenter, to work together on connecting their
	/// virtual machines to the network. This object is derived from the
	/// ManagedEntity object. </para>
	/// </remarks>
	public class DistributedVirtualSwitch : ManagedEntity
	{
		/// <summary>DistributedVirtualSwitch.capability</summary>
		/// <remarks>
		/// <para>Capabilities attributes supported by the distributed virtual switch.</para>
		/// </remarks>
		public DVSCapability capability { get { DVSCapability val = GetProperty<DVSCapability>("capability"); if (val == null) throw new Exception("could not get capability"); return val; } }

		/// <summary>DistributedVirtualSwitch.config</summary>
		/// <remarks>
		/// <para>Configuration for the DistributedVirtualSwitch.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public DVSConfigInfo config { get { DVSConfigInfo val = GetProperty<DVSConfigInfo>("config"); if (val == null) throw new Exception("could not get config"); return val; } }

		/// <summary>DistributedVirtualSwitch.networkResourcePool</summary>
		/// <remarks>
		/// <para>Resource pools for network resource allocation. May be null if networkResourceManageEnabled is false.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public DVSNetworkResourcePool[] networkResourcePool { get { return GetProperty<DVSNetworkResourcePool[]>("networkResourcePool"); } }

		/// <summary>DistributedVirtualSwitch.portgroup</summary>
		/// <remarks>
		/// <para>A collection of references to the subset of DistributedVirtualPortgroup in this folder.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public DistributedVirtualPortgroup[] portgroup { get { ManagedObjectReference[] val = GetProperty<ManagedObjectReference[]>("portgroup"); if (val == null) return null; return val.Select(x => Construct<DistributedVirtualPortgroup>(x, session)).ToArray(); } }

		/// <summary>DistributedVirtualSwitch.runtime</summary>
		/// <remarks>
		/// <para>Runtime information for the DistributedVirtualSwitch.</para>
		/// <para>Since this data object type has no properties that depend on the state of the inventory, no special privileges are required to read this property.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public DVSRuntimeInfo runtime { get { return GetProperty<DVSRuntimeInfo>("runtime"); } }

		/// <summary>DistributedVirtualSwitch.summary</summary>
		/// <remarks>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public DVSSummary summary { get { DVSSummary val = GetProperty<DVSSummary>("summary"); if (val == null) throw new Exception("could not get summary"); return val; } }

		/// <summary>DistributedVirtualSwitch.uuid</summary>
		/// <remarks>
		/// <para>The universally unique ID of this DistributedVirtualSwitch and identical to the UUID configured for DistributedVirtualSwitch.</para>
		/// <para>Since this data object type has no properties that depend on the state of the inventory, no special privileges are required to read this property.</para>
		/// </remarks>
		public String uuid { get { string val = GetProperty<string>("uuid"); if (val == null) throw new Exception("could not get uuid"); return val; } }

		/// <summary>Construct a DistributedVirtualSwitch (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		/// <exception cref="NotSupportedException">Thrown if this object is not supported in the API version used by the given session.</exception>
		public DistributedVirtualSwitch(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// The API version is checked before the type, so on an older session the error is
			// NotSupportedException even when the reference type is also wrong. The check runs
			// after the base constructor has already accepted the type.
			if (!session.CheckVersion("4.0"))
				throw new NotSupportedException(string.Format("DistributedVirtualSwitch is only supported for version >= 4.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
			switch(mor.type)
			{
				// Both the generic and the VMware-specific switch types are accepted because the
				// server may report either one.
				case "DistributedVirtualSwitch":
				case "VmwareDistributedVirtualSwitch":
					/* ok */
					break;
				// Any other entity type, even one the base class allows, is rejected here.
				default:
					throw new InvalidCastException("DistributedVirtualSwitch");
			}
		}
	}
}
