/*
 * Wraps a server reference as a CertificateManager. The reference is rejected unless the session
 * passes the 6.0 version check and its type string is exactly "CertificateManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="CertificateManager"/> object.
    /// </summary>
    public class CertificateManager : ManagedObject
    {
        public CertificateManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The version check runs before the type check, so an unsupported session throws
            // NotSupportedException even when the reference is of the wrong type.
            if (!session.CheckVersion("6.0"))
            {
                throw new NotSupportedException(
                    String.Format("CertificateManager is only supported for version >= 6.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "CertificateManager")
                throw new InvalidCastException("CertificateManager");
        }
    }
}
