/*
 * Declares how to read this agent's CmcInstance, optionally checking backup location status
 * against a caller-supplied activity-state database, and how to reset one host's reconnection
 * status.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.CentralMonitoringConsole
{
	public interface ICentralMonitoringConsoleProvider
	{
		CmcInstance RetrieveAgentInstance(bool checkBackupLocationsStatus, IDatabaseProvider<Activity.Cache.IActivityStateUow> activityStateDatabase);

		void ResetHostReconnectionStatus(string hostId);
	}
}
