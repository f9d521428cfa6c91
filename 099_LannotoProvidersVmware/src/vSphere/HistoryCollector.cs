/*
 * Wraps a server reference as a HistoryCollector. It is a base class whose constructor accepts its
 * own type name and two collector subtype names.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HistoryCollector"/> object.
    /// </summary>
    public class HistoryCollector : ManagedObject
    {
        public HistoryCollector(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            switch (mor.type)
            {
                // The derived names are listed so that subclasses such as EventHistoryCollector,
                // which pass their reference through this constructor, are not rejected.
                case "HistoryCollector":
                case "EventHistoryCollector":
                case "TaskHistoryCollector":
                    break;
                default:
                    throw new InvalidCastException("HistoryCollector");
            }
        }
    }
}
