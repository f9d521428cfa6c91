/*
 * Wraps a localization manager reference, adding a "4.0" version gate and an exact type check to
 * the base constructor's validation.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class LocalizationManager : ManagedObject
    {
        public LocalizationManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                // With apiMajor 3 and apiMinor 5, the message ends "Session has version 3.5".
                throw new NotSupportedException(String.Format("LocalizationManager is only supported for version >= 4.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            if (mor.type != VimClient.TYPE_LOCALIZATION_MANAGER)
            {
                throw new InvalidCastException("LocalizationManager");
            }
        }
    }
}
