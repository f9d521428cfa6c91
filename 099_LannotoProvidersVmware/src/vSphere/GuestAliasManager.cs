/*
 * Wraps a server reference as a GuestAliasManager. It accepts only sessions that pass the 6.0
 * check and references typed exactly "GuestAliasManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="GuestAliasManager"/> object.
    /// </summary>
    public class GuestAliasManager : ManagedObject
    {
        public GuestAliasManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("6.0"))
            {
                // If apiMajor is 5 and apiMinor is 5 when the check fails, the message ends
                // "Session has version 5.5.".
                throw new NotSupportedException(
                    String.Format("GuestAliasManager is only supported for version >= 6.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "GuestAliasManager")
                throw new InvalidCastException("GuestAliasManager");
        }
    }
}
