using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// The Host managed entity represents one server virtualization computer system.
	/// It includes a reference to a virtual machine manager which operates the host
	/// and in which it is registered. It also includes a list of references to virtual
	/// machines which are managed by the host. The virtual machines may be instances
	/// of hardware virtual machines, paravirtual machines, or both. On a stand-alone
	/// host, virtual machines are only capable of running on that particular host (all
	/// of whose resources the instances can access). In a cluster-based environment,
	/// however, the virtual machine can run on any host within the cluster on which
	/// virtual machines are licensed to run. Only the state of the virtual machine on
	/// the current host can be determined.
	/// </summary>
	public class HostSystem : ManagedEntity
	{
		/// <summary>
		/// capability, config, hardware and systemResources pass null through; configManager,
		/// datastoreBrowser, licensableResource, runtime and summary throw when missing.
		/// </summary>
		public HostCapability capability => GetProperty<HostCapability>("capability");

		public HostConfigInfo config => GetProperty<HostConfigInfo>("config");

		public HostConfigManager configManager
		{
			get
			{
				HostConfigManager configManager = GetProperty<HostConfigManager>("configManager");
				if (configManager == null)
					throw new Exception("could not get configManager");

				return configManager;
			}
		}

		/// <summary>
		/// Reference arrays return null when unset, not an empty array.
		/// </summary>
		public Datastore[] datastore
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("datastore");
				return (morefs == null) ? null : morefs.Select(x => Construct<Datastore>(x, session)).ToArray();
			}
		}

		/// <summary>
		/// Always constructs a fresh browser wrapper; throws if the host reports no browser.
		/// </summary>
		public HostDatastoreBrowser datastoreBrowser
		{
			get
			{
				ManagedObjectReference mor = GetProperty<ManagedObjectReference>("datastoreBrowser");
				if (mor == null)
					throw new Exception("could not get datastoreBrowser");

				return Construct<HostDatastoreBrowser>(mor, session);
			}
		}

		public HostHardwareInfo hardware => GetProperty<HostHardwareInfo>("hardware");

		public HostLicensableResourceInfo licensableResource
		{
			get
			{
				HostLicensableResourceInfo licensableResource = GetProperty<HostLicensableResourceInfo>("licensableResource");
				if (licensableResource == null)
					throw new Exception("could not get licensableResource");

				return licensableResource;
			}
		}

		public Network[] network
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("network");
				return (morefs == null) ? null : morefs.Select(x => Construct<Network>(x, session)).ToArray();
			}
		}

		public HostRuntimeInfo runtime
		{
			get
			{
				HostRuntimeInfo runtime = GetProperty<HostRuntimeInfo>("runtime");
				if (runtime == null)
					throw new Exception("could not get runtime");

				return runtime;
			}
		}

		public HostListSummary summary
		{
			get
			{
				HostListSummary summary = GetProperty<HostListSummary>("summary");
				if (summary == null)
					throw new Exception("could not get summary");

				return summary;
			}
		}

		public HostSystemResourceInfo systemResources => GetProperty<HostSystemResourceInfo>("systemResources");

		public VirtualMachine[] vm
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("vm");
				return (morefs == null) ? null : morefs.Select(x => Construct<VirtualMachine>(x, session)).ToArray();
			}
		}

		/// <summary>
		/// Only the exact type "HostSystem" is accepted.
		/// </summary>
		public HostSystem(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			if (mor.type != "HostSystem")
				throw new InvalidCastException("HostSystem");
		}
	}
}
