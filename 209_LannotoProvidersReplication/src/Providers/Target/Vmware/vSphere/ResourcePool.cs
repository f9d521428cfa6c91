/*
 * Wraps a resource pool reference, exposing its configuration, runtime, summary, owning compute
 * resource, child pools and virtual machines. Config, runtime, summary and owner throw when
 * absent, while childConfiguration and the pool and VM arrays may be null. VirtualApp references
 * are accepted too, since the constructor admits both type strings.
 */
using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	public class ResourcePool : ManagedEntity
	{
		public ResourceConfigSpec[] childConfiguration => GetProperty<ResourceConfigSpec[]>("childConfiguration");

		public ResourceConfigSpec config
		{
			get
			{
				ResourceConfigSpec config = GetProperty<ResourceConfigSpec>("config");
				if (config == null)
					throw new Exception("could not retrieve config");

				return config;
			}
		}

		public ResourcePoolRuntimeInfo runtime
		{
			get
			{
				ResourcePoolRuntimeInfo runtime = GetProperty<ResourcePoolRuntimeInfo>("runtime");
				if (runtime == null)
					throw new Exception("could not retrieve runtime");

				return runtime;
			}
		}

		public ResourcePoolSummary summary
		{
			get
			{
				ResourcePoolSummary summary = GetProperty<ResourcePoolSummary>("summary");
				if (summary == null)
					throw new Exception("could not retrieve runtime");

				return summary;
			}
		}

		public ComputeResource owner
		{
			get
			{
				// The owner is wrapped as ComputeResource, whose constructor accepts only the
				// ComputeResource or ClusterComputeResource type strings.
				ManagedObjectReference mor = GetProperty<ManagedObjectReference>("owner");
				if (mor == null)
					throw new Exception("could not retrieve owner");

				return Construct<ComputeResource>(mor, session);
			}
		}

		public ResourcePool[] resourcePool
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("resourcePool");
				// Child pools are wrapped with the same session, so a caller can recurse down the
				// pool tree. Null means the property was absent.
				return (morefs == null) ? null : morefs.Select(x => Construct<ResourcePool>(x, session)).ToArray();
			}
		}

		public VirtualMachine[] vm
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("vm");
				return (morefs == null) ? null : morefs.Select(x => Construct<VirtualMachine>(x, session)).ToArray();
			}
		}

		public ResourcePool(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			switch (mor.type)
			{
				case "ResourcePool":
				case "VirtualApp":
					break;
				default:
					throw new InvalidCastException("ResourcePool");
			}
		}
	}
}
