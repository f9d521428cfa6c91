/*
 * Wraps a server reference as a GuestProcessManager. It needs a session passing the 5.0 check and
 * a reference typed exactly "GuestProcessManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="GuestProcessManager"/> object.
    /// </summary>
    public class GuestProcessManager : ManagedObject
    {
        public GuestProcessManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The version test precedes the type test, so an unsupported session reports
            // NotSupportedException regardless of the reference's type.
            if (!session.CheckVersion("5.0"))
            {
                throw new NotSupportedException(
                    String.Format("GuestProcessManager is only supported for version >= 5.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "GuestProcessManager")
                throw new InvalidCastException("GuestProcessManager");
        }
    }
}
