/*
 * Declares an event log query that returns matching EventRecord entries and, through an out
 * dictionary, counts keyed by int.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IEventLogQueryProvider
    {
        IEnumerable<EventRecord> GetLogEvents(Contracts.Data.HostManagement.EventLogQueryParameters constraints, out IDictionary<int, uint> hitCounts);
    }
}
