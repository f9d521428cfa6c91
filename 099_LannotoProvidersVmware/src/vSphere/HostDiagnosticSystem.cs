using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostDiagnosticSystem"/> object.
    /// </summary>
    public class HostDiagnosticSystem : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostDiagnosticSystem" is accepted.
        /// </summary>
        public HostDiagnosticSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostDiagnosticSystem")
                throw new InvalidCastException("HostDiagnosticSystem");
        }
    }
}
