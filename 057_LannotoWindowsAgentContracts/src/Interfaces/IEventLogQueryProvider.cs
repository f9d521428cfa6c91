/*
 * Queries event log records by constraints and also returns hit counts keyed by int through an out
 * dictionary.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System.Collections.Generic;
	using System.Diagnostics.Eventing.Reader;

	using Lannoto.WindowsAgent.Contracts.Data;

	public interface IEventLogQueryProvider
	{
		IEnumerable<EventRecord> GetLogEvents(EventLogQueryParameters constraints, out IDictionary<int, uint> hitCounts);
	}
}
