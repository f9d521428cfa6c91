using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// The Network managed entity represents a collection of virtual machines that
	/// share a common physical network in a virtual environment. This entity is the
	/// abstraction of the physical network resource. It includes configuration information
	/// for the resource such as a network name.
	/// </summary>
	public class Network : ManagedEntity
	{
		public HostSystem[] host
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("host");
				return (morefs == null) ? null : morefs.Select(x => Construct<HostSystem>(x, session)).ToArray();
			}
		}

		/// <summary>
		/// Hides the inherited name with a version that throws instead of returning null; a call
		/// through a ManagedEntity reference uses the base member.
		/// </summary>
		public new string name
		{
			get
			{
				string name = GetProperty<string>("name");
				if (name == null)
					throw new Exception("could not retrieve name");

				return name;
			}
		}

		public NetworkSummary summary
		{
			get
			{
				NetworkSummary summary = GetProperty<NetworkSummary>("summary");
				if (summary == null)
					throw new Exception("could not retrieve network summary");

				return summary;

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

		/// <summary>
		/// Accepts standard, distributed portgroup and opaque networks so one wrapper serves all
		/// three.
		/// </summary>
		public Network(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			switch (mor.type)
			{
				case "Network":
				case "DistributedVirtualPortgroup":
				case "OpaqueNetwork":
					break;
				default:
					throw new InvalidCastException("Network");
			}
		}
	}
}
