/*
 * Wraps a server reference as a HostProfileManager derived from ProfileManager. It requires a
 * session passing the 4.0 check and a reference typed exactly "HostProfileManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostProfileManager"/> object.
    /// </summary>
    public class HostProfileManager : ProfileManager
    {
        public HostProfileManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                // A failed check with apiMajor 3 and apiMinor 5 produces a message ending "Session
                // has version 3.5.".
                throw new NotSupportedException(
                    String.Format("HostProfileManager is only supported for version >= 4.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostProfileManager")
                throw new InvalidCastException("HostProfileManager");
        }
    }
}
