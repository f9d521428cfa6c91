using System;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// A view that represents a server-side collection of ManagedObject instances.
	/// Being an abstract base class, the actual type of the view may be either a
	/// ListView or a ContainerView.
	/// </summary>
	public class ManagedObjectView : View
	{
		/// <summary>
		/// Returns an empty array, never null, when the property is unset or empty, unlike the
		/// entity properties elsewhere.
		/// </summary>
		public ManagedObject[] view
		{
			get
			{
				ManagedObjectReference[] morefs = GetProperty<ManagedObjectReference[]>("view");
				if (morefs == null || morefs.Length == 0)
					return new ManagedObject[0];

				ManagedObject[] objects = new ManagedObject[morefs.Length];
				for (int i = 0; i < morefs.Length; i++)
					objects[i] = Construct(morefs[i], session);

				return objects;
			}
		}

		/// <summary>
		/// "View" itself is excluded, though the base constructor accepts it, so only concrete
		/// collection views pass.
		/// </summary>
		public ManagedObjectView(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			switch (mor.type)
			{
				case "ManagedObjectView":
				case "ContainerView":
				case "InventoryView":
				case "ListView":
					break;
				default:
					throw new InvalidCastException("ManagedObjectView");
			}
		}
	}
}
