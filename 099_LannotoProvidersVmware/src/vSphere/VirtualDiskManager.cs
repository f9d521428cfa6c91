/*
 * Wraps the vSphere virtual disk manager. ExtendVirtualDisk_Task starts a server task and returns
 * its Task wrapper, and ExtendVirtualDisk blocks on that task until it finishes.
 */
using System;
using Vim25Api;


namespace Lannoto.Providers.Vmware.vSphere
{
  public class VirtualDiskManager : ManagedObject
  {
    public VirtualDiskManager(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      if (mor.type != "VirtualDiskManager")
      {
        throw new InvalidCastException("VirtualDiskManager");
      }
    }

    /// <summary>
    /// datacenter must be non-null because its mor is read when the call runs. newCapacityInKB is
    /// passed through unchecked.
    /// </summary>
    public Task ExtendVirtualDisk_Task(String name, Datacenter datacenter, Int64 newCapacityInKB, Boolean eagerZero)
    {
      return ManagedObject.Construct<Task>(session.Invoke(x => x.ExtendVirtualDisk_Task(mor, name, datacenter.mor, newCapacityInKB, eagerZero)), session);
    }

    /// <summary>
    /// Returns only when the task succeeds. A task error comes out of Wait as an Exception.
    /// </summary>
    public void ExtendVirtualDisk(String name, Datacenter datacenter, Int64 newCapacityInKB, Boolean eagerZero)
    {
      ExtendVirtualDisk_Task(name, datacenter, newCapacityInKB, eagerZero).Wait();
    }
  }
}
