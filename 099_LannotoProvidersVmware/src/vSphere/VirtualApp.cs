/*
 * Wraps a vSphere virtual app. Its pool properties come from ResourcePool, and the constructor
 * adds a 4.0 API version check and a strict type check.
 */
using System;
using vim=Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class VirtualApp : ResourcePool
  {
    /// <summary>
    /// These public fields are not filled by the constructor or any code shown here.
    /// </summary>
    public vim.VirtualAppLinkInfo[] childLink;
    public Datastore[] datastore;
    public Network[] network;
    public Folder parentFolder;
    public ManagedEntity parentVApp;
    public vim.VAppConfigInfo vAppConfig;

    public VirtualApp(vim.ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      // The ResourcePool base constructor has already accepted the type. This check then rejects
      // sessions below 4.0 before the stricter type check narrows it to "VirtualApp".
      if (!session.CheckVersion("4.0"))
      {
        throw new NotSupportedException(
          String.Format("VirtualApp is only supported for version >= 4.0. Session has version {0}.{1}",
          session.apiMajor, session.apiMinor));
      }

      if (mor.type != "VirtualApp")
      {
        throw new InvalidCastException("VirtualApp");
      }
    }
  }
}
