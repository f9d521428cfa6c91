using System;

namespace Lannoto.Providers.Vmware.vSphere
{
  /// <summary>
  /// Base class for all vSphere API objects
  /// </summary>
  public abstract class vSphereObject
  {
    public readonly VmwareSession session;
    protected vSphereObject(VmwareSession session)
    {
      // Every object is bound to a session at construction; a null session is rejected here so
      // derived types need not check it.
      if ((this.session = session) == null)
        throw new ArgumentNullException("session");
    }
  }
  /// <summary>
  /// Base class for all vSphere API data objects
  /// </summary>
  public abstract class DataObject : vSphereObject
  {
    protected DataObject(VmwareSession session) : base(session) { }
  }
  /// <summary>
  /// Base class for all vSphere API faults
  /// </summary>
  public abstract class vSphereFault : vSphereObject
  {
    protected vSphereFault(VmwareSession session) : base(session) { }
  }
  /// <summary>
  /// Base class for all vSphere API enumeration's
  /// </summary>
  public abstract class Enumeration : vSphereObject
  {
    protected Enumeration(VmwareSession session) : base(session) { }
  }
}
