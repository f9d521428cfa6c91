/*
 * Holds the values Program's Fclp parser fills in; every member except ShowHelp is a required
 * option.
 */
namespace Lannoto.Apps.VddkManagedProcess
{
	internal class VddkCommandLineArguments
	{
		public string EndPointIdentifier { get; set; }
		public int ProcessId { get; set; }
		public bool ShowHelp { get; set; }
		public int VddkMajor { get; set; }
		public int VddkMinor { get; set; }
		public string VddkLogFileName { get; set; }
		public string LogFileName { get; set; }
	}
}
