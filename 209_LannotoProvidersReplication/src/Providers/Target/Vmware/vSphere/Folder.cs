using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// A canonical holder of child entities. The Folder managed object type is the
	/// mechanism for organizing managed entity objects into hierarchical groups.
	/// </summary>
	public class Folder : ManagedEntity
	{
		public ManagedEntity[] childEntity
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("childEntity");
				// Children are wrapped as the generic ManagedEntity, not their concrete types;
				// callers needing a subtype must construct it from the reference.
				return (morefs == null) ? null : morefs.Select(x => Construct<ManagedEntity>(x, session)).ToArray();
			}
		}

		public string[] childType => GetProperty<string[]>("childType");

		public Folder CreateFolder(string name)
		{
			if (name == null)
				throw new ArgumentNullException(nameof(name));

			// the vSphere API does not escape these characters in folder names, so escape them here
			name = name.Replace("%", "%25").Replace("\\", "%5c").Replace("/", "%2f");
			return Construct<Folder>(session.Invoke(x => x.CreateFolder(mor, name)), session);
		}

		/// <summary>
		/// Starts creation and returns the task without waiting; host may be null, only config and
		/// pool are required.
		/// </summary>
		public Task CreateVM_Task(VirtualMachineConfigSpec config, ResourcePool pool, HostSystem host)
		{
			if (config == null)
				throw new ArgumentNullException(nameof(config));

			if (pool == null)
				throw new ArgumentNullException(nameof(pool));

			return Construct<Task>(session.Invoke(x => x.CreateVM_Task(mor, config, pool, host)), session);
		}

		public VirtualMachine CreateVM(VirtualMachineConfigSpec config, ResourcePool pool, HostSystem host)
		{
			if (config == null)
				throw new ArgumentNullException(nameof(config));

			if (pool == null)
				throw new ArgumentNullException(nameof(pool));

			// Blocks until the task completes and wraps the resulting reference as a
			// VirtualMachine.
			return Construct<VirtualMachine>(CreateVM_Task(config, pool, host).WaitAndGetResult<ManagedObjectReference>(), session);
		}

		/// <summary>
		/// StoragePod is accepted because it is handled as a folder type.
		/// </summary>
		public Folder(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			switch (mor.type)
			{
				case "Folder":
				case "StoragePod":
					break;
				default:
					throw new InvalidCastException("Folder");
			}
		}
	}
}
