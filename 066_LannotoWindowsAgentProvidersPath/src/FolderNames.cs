/*
 * Holds fixed company and folder names as compile-time string constants, with no logic or state;
 * changing a value changes every name built from it.
 */
namespace Lannoto.WindowsAgent.Providers.Paths
{
    internal class FolderNames
    {
        public const string CompanyName = "Lannoto";
        public const string ProfileFolderName = "LannotoEndPointAgent";
        public const string OverrideFolder = "Overrides";
        public const string LogsFolder = "Logs";
        public const string VssLogsFolder = "Vss";
        public const string WorkingFolder = "Working";
        public const string ControllerLogsFolder = "OpControllers";
        public const string Mounts = "Mounts";
    }
}
