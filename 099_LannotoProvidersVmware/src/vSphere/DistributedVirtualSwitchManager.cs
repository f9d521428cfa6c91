/*
 * Wraps a server reference as a DistributedVirtualSwitchManager. Construction fails with
 * NotSupportedException when the session fails the 4.0 check, and with InvalidCastException when
 * the type name differs.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="DistributedVirtualSwitchManager"/> object.
    /// </summary>
    public class DistributedVirtualSwitchManager : ManagedObject
    {
        public DistributedVirtualSwitchManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The two exception types let a caller tell an unsupported session apart from a
            // reference of the wrong kind; the version test is made first.
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(
                    String.Format("DistributedVirtualSwitchManager is only supported for version >= 4.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "DistributedVirtualSwitchManager")
                throw new InvalidCastException("DistributedVirtualSwitchManager");
        }
    }
}
