using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="Alarm"/> object.
    /// </summary>
    public class Alarm : ExtensibleManagedObject
    {
        /// <summary>
        /// Only references of type "Alarm" are accepted, and any other type throws
        /// InvalidCastException.
        /// </summary>
        public Alarm(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The comparison is an exact, case-sensitive string match.
            if (mor.type != "Alarm")
                throw new InvalidCastException("Alarm");
        }
    }
}
