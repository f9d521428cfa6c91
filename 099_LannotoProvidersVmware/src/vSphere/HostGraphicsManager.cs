/*
 * Wraps a server reference as a HostGraphicsManager over ExtensibleManagedObject. It requires a
 * session passing the 5.5 check and a reference typed exactly "HostGraphicsManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostGraphicsManager"/> object.
    /// </summary>
    public class HostGraphicsManager : ExtensibleManagedObject
    {
        public HostGraphicsManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Version is tested before type, so an unsupported session yields
            // NotSupportedException whatever the reference holds.
            if (!session.CheckVersion("5.5"))
            {
                throw new NotSupportedException(
                    String.Format("HostGraphicsManager is only supported for version >= 5.5. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostGraphicsManager")
                throw new InvalidCastException("HostGraphicsManager");
        }
    }
}
