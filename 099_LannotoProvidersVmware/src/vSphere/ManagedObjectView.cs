/*
 * Wraps a vSphere view reference and accepts only the four view kinds listed in the constructor
 * switch. Each read of its contents fetches the server's "view" array and wraps every entry with
 * ManagedObject.Construct on the same session.
 */
using System;

using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class ManagedObjectView : View
  {
    public ManagedObjectView(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      switch (mor.type)
      {
        case "ManagedObjectView":
        case "ContainerView":
        case "InventoryView":
        case "ListView":
          return;
        default:
          throw new InvalidCastException("ManagedObjectView");
      }
    }

    /// <summary>
    /// Nothing is cached, so each read asks the server again and builds new wrapper objects.
    /// </summary>
    public ManagedObject[] view
    {
      get
      {
        ManagedObjectReference[] m = GetProperty<ManagedObjectReference[]>("view");
        // A missing or empty list becomes an empty array, so callers can loop over the result
        // without checking for null.
        if (m == null || m.Length == 0)
        {
          return new ManagedObject[0];
        }
        var r = new ManagedObject[m.Length];
        for (var j = 0; j < m.Length; j++)
        {
          r[j] = ManagedObject.Construct(m[j], session);
        }
        return r;
      }
    }
  }
}
