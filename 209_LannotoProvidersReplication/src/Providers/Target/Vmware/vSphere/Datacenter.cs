/*
 * Exposes a datacenter's four root folders, its networks, datastores and configuration as typed
 * wrappers on the current session. The folder and configuration getters throw when the value is
 * missing. The network and datastore arrays come back null when the property is absent. The
 * constructor accepts only the Datacenter type string.
 */
using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// Logically represent one virtual data center(VDC) in VI3. It equals one instance
	/// of VimDatacenter class.
	/// </summary>
	public class Datacenter : ManagedEntity
	{
		public Folder vmFolder
		{
			get
			{
				// Each folder getter throws rather than returning null, so inventory walks such as
				// hostFolder.childEntity can be chained without null checks.
				var mor = GetProperty<ManagedObjectReference>("vmFolder");
				if (mor == null)
					throw new Exception("vm folder does not exist");

				return Construct<Folder>(mor, session);
			}
		}

		public Folder networkFolder
		{
			get
			{
				var mor = GetProperty<ManagedObjectReference>("networkFolder");
				if (mor == null)
					throw new Exception("network folder does not exist");

				return Construct<Folder>(mor, session);
			}
		}

		public Folder hostFolder
		{
			get
			{
				var mor = GetProperty<ManagedObjectReference>("hostFolder");
				if (mor == null)
					throw new Exception("host folder does not exist");

				return Construct<Folder>(mor, session);
			}
		}

		public Folder datastoreFolder
		{
			get
			{
				var mor = GetProperty<ManagedObjectReference>("datastoreFolder");
				if (mor == null)
					throw new Exception("datastore folder does not exist");

				return Construct<Folder>(mor, session);
			}
		}

		public Network[] network
		{
			get
			{
				var morefs = GetProperty<ManagedObjectReference[]>("network");
				// Null means the property was absent. Each reference is wrapped as a Network,
				// whose constructor also admits the portgroup and opaque network types.
				return (morefs == null) ? null : morefs.Select(x => Construct<Network>(x, session)).ToArray();
			}
		}

		public Datastore[] datastore
		{
			get
			{
				var morefs = GetProperty<ManagedObjectReference[]>("datastore");
				return (morefs == null) ? null : morefs.Select(x => Construct<Datastore>(x, session)).ToArray();
			}
		}

		public DatacenterConfigInfo configuration
		{
			get
			{
				DatacenterConfigInfo config = GetProperty<DatacenterConfigInfo>("configuration");
				if (config == null)
					throw new Exception("configuration could not be found");

				return config;
			}
		}

		public Datacenter(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Unlike ComputeResource, no subtypes are allowed here, so the type string must match
			// exactly.
			if (mor.type != "Datacenter")
				throw new InvalidCastException("Datacenter");
		}
	}
}
