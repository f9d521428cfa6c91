/*
 * Wraps a server reference as a ClusterEVCManager on top of ExtensibleManagedObject. It accepts
 * the reference only for a session that passes the 6.0 check.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="ClusterEVCManager"/> object.
    /// </summary>
    public class ClusterEVCManager : ExtensibleManagedObject
    {
        public ClusterEVCManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("6.0"))
            {
                throw new NotSupportedException(
                    String.Format("ClusterEVCManager is only supported for version >= 6.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            // This is an exact, case-sensitive string comparison: only "ClusterEVCManager" passes,
            // and any other type string throws InvalidCastException.
            if (mor.type != "ClusterEVCManager")
                throw new InvalidCastException("ClusterEVCManager");
        }
    }
}
