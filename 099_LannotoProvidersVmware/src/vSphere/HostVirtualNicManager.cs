/*
 * Wraps a server reference as a HostVirtualNicManager over ExtensibleManagedObject. It rejects
 * sessions failing the 4.0 check and references not typed exactly "HostVirtualNicManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostVirtualNicManager"/> object.
    /// </summary>
    public class HostVirtualNicManager : ExtensibleManagedObject
    {
        public HostVirtualNicManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The version test comes before the type test; the two exception types separate an
            // unsupported session from a wrong reference.
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(
                    String.Format("HostVirtualNicManager is only supported for version >= 4.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostVirtualNicManager")
                throw new InvalidCastException("HostVirtualNicManager");
        }
    }
}
