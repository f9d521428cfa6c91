using System;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class SearchIndex : ManagedObject
  {
    public SearchIndex(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      if (mor.type != "SearchIndex")
      {
        throw new InvalidCastException("SearchIndex");
      }
    }

    /// <summary>
    /// Searches the whole inventory when datacenter is null. Returns null when the server reports
    /// no match or a reference without type or value.
    /// </summary>
    public ManagedEntity FindByUuid(Datacenter datacenter, string uuid, bool vmSearch, bool instanceUuid)
    {
      return session.Invoke(x =>
      {
        ManagedObjectReference mor = x.FindByUuid(this.mor, datacenter?.mor, uuid, vmSearch, instanceUuid);
        return (mor != null && mor.type != null && mor.Value != null) ? ManagedObject.Construct<ManagedEntity>(mor, session) : null;
      });
    }
  }
}
