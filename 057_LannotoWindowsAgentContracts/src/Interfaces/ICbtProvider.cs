/*
 * Lists the changed ranges between two named snapshots as pairs of longs.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System.Collections.Generic;

	public interface ICbtProvider
	{
		IEnumerable<KeyValuePair<long, long>> GetChanges(string previousSnapshot, string currentSnapshot, long diskOffset);
	}
}
