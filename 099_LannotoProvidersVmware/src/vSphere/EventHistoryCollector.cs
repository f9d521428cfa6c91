using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="EventHistoryCollector"/> object.
    /// </summary>
    public class EventHistoryCollector : HistoryCollector
    {
        /// <summary>
        /// The HistoryCollector base constructor must also accept this type, and it lists
        /// "EventHistoryCollector".
        /// </summary>
        public EventHistoryCollector(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // This is a narrower check than the base, allowing only this exact type.
            if (mor.type != "EventHistoryCollector")
                throw new InvalidCastException("EventHistoryCollector");
        }
    }
}
