/*
 * Base wrapper for vSphere view objects. It accepts the generic "View" type and its derived view
 * kinds, and Destroy asks the server to remove the view.
 */
using System;

using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class View : ManagedObject
  {
    public View(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      switch (mor.type)
      {
        case "View":
        case "ManagedObjectView":
        case "ContainerView":
        case "InventoryView":
        case "ListView":
          return;
        default:
          throw new InvalidCastException("View");
      }
    }

    /// <summary>
    /// The wrapper object is not invalidated, so using it after Destroy depends on how the server
    /// responds.
    /// </summary>
    public void Destroy()
    {
      session.Invoke(x =>
      {
        x.DestroyView(mor);
      });
    }
  }
}
