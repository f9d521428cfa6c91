using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="EventManager"/> object.
    /// </summary>
    public class EventManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "EventManager" is accepted.
        /// </summary>
        public EventManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "EventManager")
                throw new InvalidCastException("EventManager");
        }
    }
}
