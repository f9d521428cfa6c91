using System;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// The View data object type and its sub data object types provide different
	/// representations for an object view. A view is a client side type handler.
	/// Based on the client application requirement, a view encapsulates sets of
	/// managed entities from an inventory.
	/// </summary>
	public class View : ManagedObject
	{
		/// <summary>
		/// Releases the server-side view; after this the reference should not be used.
		/// </summary>
		public void Destroy()
		{
			session.Invoke(delegate (VimPortType x) { x.DestroyView(mor); });
		}

		/// <summary>
		/// Accepts the base View type and its server-side subtypes.
		/// </summary>
		public View(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			switch (mor.type)
			{
				case "View":
				case "ManagedObjectView":
				case "ContainerView":
				case "InventoryView":
				case "ListView":
					break;
				default:
					throw new InvalidCastException("View");
			}
		}
	}
}
