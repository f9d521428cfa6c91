/*
 * Wraps a license assignment manager reference. After the base constructor's checks, it refuses
 * sessions for which CheckVersion("4.0") is false, then any other reference type.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class LicenseAssignmentManager : ManagedObject
    {
        public LicenseAssignmentManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(String.Format("LicenseAssignmentManager is only supported for version >= 4.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // Needed because the base constructor accepts every listed type, not just this one.
            if (mor.type != VimClient.TYPE_LICENSE_ASSIGNMENT_MANAGER)
            {
                throw new InvalidCastException("LicenseAssignmentManager");
            }
        }
    }
}
