/*
 * Wraps a compute resource reference with typed getters, each reading one named property through
 * GetProperty. Reference properties are wrapped with Construct on the same session, so callers can
 * walk on to datastores, hosts, networks, the environment browser and the root resource pool.
 * Summary and configurationEx throw when absent, while reference properties return null. The
 * constructor rejects any type string other than the two it lists with InvalidCastException.
 */
using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// This class is the base class for all compute resource types such as a stand-alone
	/// ESX or a VirtualCenter managed cluster.
	/// </summary>
	public class ComputeResource : ManagedEntity
	{
		public ComputeResourceSummary summary
		{
			get
			{
				ComputeResourceSummary summary = GetProperty<ComputeResourceSummary>("summary");
				// A missing summary is treated as an error rather than passed on, so callers can
				// dereference the result directly.
				if (summary == null)
					throw new Exception("compute resource summary not found");

				return summary;
			}
		}

		public ComputeResourceConfigInfo configurationEx
		{
			get
			{
				ComputeResourceConfigInfo configurationEx = GetProperty<ComputeResourceConfigInfo>("configurationEx");
				if (configurationEx == null)
					throw new Exception("compute resource configuration not found");

				return configurationEx;
			}
		}

		public Datastore[] datastore
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("datastore");
				// A missing list yields null, not an empty array, so callers must null-check
				// before iterating. Each reference is wrapped with this object's session.
				return (morefs == null) ? null : morefs.Select(x => Construct<Datastore>(x, session)).ToArray();
			}
		}

		public EnvironmentBrowser environmentBrowser
		{
			get
			{
				ManagedObjectReference mor = GetProperty<ManagedObjectReference>("environmentBrowser");
				return (mor == null) ? null : Construct<EnvironmentBrowser>(mor, session);
			}
		}

		public HostSystem[] host
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("host");
				return (morefs == null) ? null : morefs.Select(x => Construct<HostSystem>(x, session)).ToArray();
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

		public ResourcePool resourcePool
		{
			get
			{
				ManagedObjectReference mor = GetProperty<ManagedObjectReference>("resourcePool");
				return (mor == null) ? null : Construct<ResourcePool>(mor, session);
			}
		}

		public ComputeResource(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only ComputeResource and ClusterComputeResource pass. A Datacenter reference, for
			// example, throws InvalidCastException after the base constructor has already run.
			switch (mor.type)
			{
				case "ComputeResource":
				case "ClusterComputeResource":
					break;
				default:
					throw new InvalidCastException("ComputeResource");
			}
		}
	}
}
