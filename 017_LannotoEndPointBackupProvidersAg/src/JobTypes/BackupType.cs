/*
 * Tells whether a backup ran on a schedule, manually, or by manager trigger.
 */
namespace Lannoto.EndPointBackup.Providers.Agent.UIFunctions.JobTypes
{
	public enum BackupType
	{
		Schedule = 0,
		Manual,
		TriggeredByManager
	}
}
