/*
 * Takes shadow copies of volumes for a session, and deletes or checks them by snapshot id.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System;
	using System.Collections.Generic;

	using Lannoto.WindowsAgent.Contracts.Data;

	public interface IVssProvider
	{
		List<ShadowCopyDetails> TakeSnapshot(string sessionId, List<string> volumeIds);

		void DeleteSnapshot(Guid snapshotId);

		bool SnapshotExists(Guid snapshotId);
	}
}
