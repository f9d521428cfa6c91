/*
 * Wraps a server reference as a HostVsanSystem. The session must pass the 5.5 check and the
 * reference type must be exactly "HostVsanSystem".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostVsanSystem"/> object.
    /// </summary>
    public class HostVsanSystem : ManagedObject
    {
        public HostVsanSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The base constructor has already run here; this session test precedes the type
            // comparison.
            if (!session.CheckVersion("5.5"))
            {
                throw new NotSupportedException(
                    String.Format("HostVsanSystem is only supported for version >= 5.5. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostVsanSystem")
                throw new InvalidCastException("HostVsanSystem");
        }
    }
}
