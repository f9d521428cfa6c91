/*
 * Wraps a server reference as a HostVFlashManager. Construction needs a session passing the 5.5
 * check and a reference whose type is exactly "HostVFlashManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostVFlashManager"/> object.
    /// </summary>
    public class HostVFlashManager : ManagedObject
    {
        public HostVFlashManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("5.5"))
            {
                throw new NotSupportedException(
                    String.Format("HostVFlashManager is only supported for version >= 5.5. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            // This is a case-sensitive ordinal match, so any other spelling or casing throws
            // InvalidCastException.
            if (mor.type != "HostVFlashManager")
                throw new InvalidCastException("HostVFlashManager");
        }
    }
}
