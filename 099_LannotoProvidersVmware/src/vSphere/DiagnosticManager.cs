using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="DiagnosticManager"/> object.
    /// </summary>
    public class DiagnosticManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "DiagnosticManager" is accepted.
        /// </summary>
        public DiagnosticManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "DiagnosticManager")
                throw new InvalidCastException("DiagnosticManager");
        }
    }
}
