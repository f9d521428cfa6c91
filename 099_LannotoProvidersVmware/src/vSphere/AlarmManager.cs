using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="AlarmManager"/> object.
    /// </summary>
    public class AlarmManager : ManagedObject
    {
        /// <summary>
        /// This wraps only "AlarmManager" references and has no version requirement.
        /// </summary>
        public AlarmManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // A mismatched type throws InvalidCastException, carrying the expected type name.
            if (mor.type != "AlarmManager")
                throw new InvalidCastException("AlarmManager");
        }
    }
}
