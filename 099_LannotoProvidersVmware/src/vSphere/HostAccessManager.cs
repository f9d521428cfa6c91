/*
 * Wraps a server reference as a HostAccessManager. The session must pass the 6.0 check and the
 * reference type must be exactly "HostAccessManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostAccessManager"/> object.
    /// </summary>
    public class HostAccessManager : ManagedObject
    {
        public HostAccessManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("6.0"))
            {
                // When apiMajor is 5 and apiMinor is 1 at a failed check, the message ends
                // "Session has version 5.1.".
                throw new NotSupportedException(
                    String.Format("HostAccessManager is only supported for version >= 6.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostAccessManager")
                throw new InvalidCastException("HostAccessManager");
        }
    }
}
