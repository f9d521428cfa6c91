using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="EnvironmentBrowser"/> object.
    /// </summary>
    public class EnvironmentBrowser : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "EnvironmentBrowser" is accepted.
        /// </summary>
        public EnvironmentBrowser(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "EnvironmentBrowser")
                throw new InvalidCastException("EnvironmentBrowser");
        }
    }
}
