/*
 * Read-only locations of the agent's log, working, mount, database, profile and override folders,
 * plus one override file path.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	public interface IFolderPaths
	{
		string ControllerLogsFolder { get; }

		string OverrideFolder { get; }

		string ProfileFolder { get; }

		string VssLogsFolder { get; }

		string WorkingFolder { get; }

		string MountsFolder { get; }

		string DatabaseFolder { get; }

		string ShadowCopyDetailsOverridePath { get; }
	}
}
