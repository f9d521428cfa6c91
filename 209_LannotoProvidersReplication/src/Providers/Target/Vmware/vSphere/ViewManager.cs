using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>Represents the ViewManager object.</summary>
	public class ViewManager : ManagedObject
	{
		/// <summary>ViewManager.CreateContainerView</summary>
		/// <remarks>
		/// <para>Creates a <see cref="ContainerView">ContainerView</see>.</para>
		/// </remarks>
		public ContainerView CreateContainerView(ManagedEntity container, string[] types, bool recursive) { return Construct<ContainerView>(session.Invoke(s => s.CreateContainerView(new CreateContainerViewRequest(mor, container, types, recursive))).returnval, session); }

		/// <summary>ViewManager.viewList</summary>
		/// <remarks>
		/// <para>A list of the view objects owned by this view manager.</para>
		/// </remarks>
		public View[] viewList { get { ManagedObjectReference[] val = GetProperty<ManagedObjectReference[]>("viewList"); if (val == null) return null; return val.Select(x => Construct<View>(x, session)).ToArray(); } }

		/// <summary>Construct a ViewManager (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public ViewManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only references of type ViewManager are accepted. Views created through it are
			// wrapped separately as ContainerView.
			switch(mor.type)
			{
				case "ViewManager":
					/* ok */
					break;
				// A mismatched type throws here, before any view is created on the server.
				default:
					throw new InvalidCastException("ViewManager");
			}
		}
	}
}
