/*
 * Wraps the vSphere view manager. It creates container views and lists the views that already
 * exist, wrapping each returned reference with ManagedObject.Construct on the same session.
 */
using System;
using System.Linq;

using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class ViewManager : ManagedObject
  {
    public ViewManager(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      if (mor.type != "ViewManager")
      {
        throw new InvalidCastException("ViewManager");
      }
    }

    public ContainerView CreateContainerView(ManagedEntity container, String[] types, Boolean recursive)
    {
      // container must be non-null because its mor is read for the request. The server's returnval
      // reference is wrapped as a ContainerView.
      return ManagedObject.Construct<ContainerView>(session.Invoke(s => s.CreateContainerView(new CreateContainerViewRequest(mor, container.mor, types, recursive)).returnval), session);
    }

    public View[] viewList
    {
      get
      {
        var val = GetProperty<ManagedObjectReference[]>("viewList");
        // Returns null when the server reports no views, unlike ManagedObjectView.view, which
        // returns an empty array in that case.
        if (val == null)
        {
          return null;
        }

        return val.Select(x => ManagedObject.Construct<View>(x, session)).ToArray();
      }
    }
  }
}
