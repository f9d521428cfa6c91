/*
 * Wraps a vSphere datastore cluster reference. The constructor refuses sessions below API version
 * 5.0 and any reference whose type is not "StoragePod".
 */
using System;
using vim = Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class StoragePod : Folder
  {
    public StoragePod(vim.ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      // The version check runs before the type check, so an older session gets
      // NotSupportedException even for a correctly typed reference.
      if (!session.CheckVersion("5.0"))
      {
        throw new NotSupportedException(
          String.Format("StoragePod is only supported for version >= 5.0. Session has version {0}.{1}",
          session.apiMajor, session.apiMinor));
      }

      if (mor.type != "StoragePod")
      {
        throw new InvalidCastException("StoragePod");
      }
    }
    /// <summary>
    /// These public fields are not filled by any code shown here.
    /// </summary>
    public vim.PodStorageDrsEntry podStorageDrsEntry;
    public vim.StoragePodSummary summary;
  }
}
