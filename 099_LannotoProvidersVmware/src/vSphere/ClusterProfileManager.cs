/*
 * Wraps a server reference as a ClusterProfileManager derived from ProfileManager. It requires a
 * session passing the 4.0 check and a reference typed exactly "ClusterProfileManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="ClusterProfileManager"/> object.
    /// </summary>
    public class ClusterProfileManager : ProfileManager
    {
        public ClusterProfileManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                // If the check fails on a session with apiMajor 3 and apiMinor 5, the message ends
                // "Session has version 3.5.".
                throw new NotSupportedException(
                    String.Format("ClusterProfileManager is only supported for version >= 4.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "ClusterProfileManager")
                throw new InvalidCastException("ClusterProfileManager");
        }
    }
}
