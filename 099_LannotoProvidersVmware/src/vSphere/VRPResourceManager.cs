/*
 * Wraps a managed object reference as a VRPResourceManager, refusing construction unless the
 * session's API is at least 6.0 and the reference type matches exactly.
 */
using System;
using vim25 = Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class VRPResourceManager : ManagedObject
  {
    public VRPResourceManager(vim25.ManagedObjectReference mor, VmwareSession session) : base(mor, session)
    {
      // With API 5.5 this throws, since 5 is below 6; 6.0 and 7.0 pass.
      if (!session.CheckVersion("6.0"))
        throw new NotSupportedException(string.Format("VRPResourceManager is only supported for version >= 6.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
      if (mor.type != "VRPResourceManager")
        throw new InvalidCastException("VRPResourceManager");
    }
  }
}
