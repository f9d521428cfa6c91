using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// The Datastore managed entity represents a storage location for virtual machine
	/// files and other file types that support a virtual machine. Anything placed in
	/// a datastore survives failure of a clustered virtual machine or host. Datastore
	/// storage space is allocated for entities managed by the vCenter Server system,
	/// such as virtual machines, templates, and ISO images.
	/// </summary>
	public class Datastore : ManagedEntity
	{
		/// <summary>
		/// Resolves the browser reference on every read and wraps it in a new HostDatastoreBrowser;
		/// throws rather than returning null when the reference is missing.
		/// </summary>
		public HostDatastoreBrowser browser
		{
			get
			{
				var mor = GetProperty<ManagedObjectReference>("browser");
				if (mor == null)
					throw new Exception("host datastore browser does not exist");

				return Construct<HostDatastoreBrowser>(mor, session);
			}
		}

		public DatastoreCapability capability
		{
			get
			{
				DatastoreCapability capability = GetProperty<DatastoreCapability>("capability");
				if (capability == null)
					throw new Exception("datastore capability could not be found");

				return capability;
			}
		}

		/// <summary>
		/// Unlike the guarded properties, host and iormConfiguration pass a null through to the
		/// caller.
		/// </summary>
		public DatastoreHostMount[] host => GetProperty<DatastoreHostMount[]>("host");

		public DatastoreInfo info
		{
			get
			{
				DatastoreInfo info = GetProperty<DatastoreInfo>("info");
				if (info == null)
					throw new Exception("datastore info could not be found");

				return info;
			}
		}

		public StorageIORMInfo iormConfiguration => GetProperty<StorageIORMInfo>("iormConfiguration");

		public DatastoreSummary summary
		{
			get
			{
				DatastoreSummary summary = GetProperty<DatastoreSummary>("summary");
				if (summary == null)
					throw new Exception("datastore summary could not be found");

				return summary;
			}
		}

		public VirtualMachine[] vm
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("vm");
				// Returns null, not an empty array, when the property is unset, so callers must
				// check before enumerating.
				return (morefs == null) ? null : morefs.Select(x => Construct<VirtualMachine>(x, session)).ToArray();
			}
		}

		/// <summary>
		/// Only the exact type "Datastore" is accepted; a wrong reference fails here instead of on
		/// a later property read.
		/// </summary>
		public Datastore(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			if (mor.type != "Datastore")
				throw new InvalidCastException("Datastore");
		}
	}
}
