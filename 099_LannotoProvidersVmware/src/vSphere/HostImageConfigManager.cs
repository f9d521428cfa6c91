/*
 * Wraps a server reference as a HostImageConfigManager. It refuses sessions failing the 5.0 check
 * and references not typed exactly "HostImageConfigManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostImageConfigManager"/> object.
    /// </summary>
    public class HostImageConfigManager : ManagedObject
    {
        public HostImageConfigManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("5.0"))
            {
                // If apiMajor is 4 and apiMinor is 1 when this throws, the message ends "Session
                // has version 4.1.".
                throw new NotSupportedException(
                    String.Format("HostImageConfigManager is only supported for version >= 5.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostImageConfigManager")
                throw new InvalidCastException("HostImageConfigManager");
        }
    }
}
