using Lannoto.WindowsAgent.Contracts.Interfaces;
using System;
using System.IO;

namespace Lannoto.WindowsAgent.Providers.Paths
{
    /// <summary>
    /// The agent's folders under %ProgramData%\Lannoto\LannotoEndPointAgent, in a subfolder per
    /// profile when a profile name is given. Nothing is created here; callers create what they use.
    /// </summary>
    public class FolderPaths : IFolderPaths
    {
        public FolderPaths(string profileName = "")
        {
            string agentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                FolderNames.CompanyName, FolderNames.ProfileFolderName);
            this.ProfileFolder = string.IsNullOrEmpty(profileName) ? agentFolder : Path.Combine(agentFolder, profileName);
        }

        public string ProfileFolder { get; }

        public string OverrideFolder => Path.Combine(this.ProfileFolder, FolderNames.OverrideFolder);

        public string ControllerLogsFolder => Path.Combine(this.ProfileFolder, FolderNames.LogsFolder, FolderNames.ControllerLogsFolder);

        public string VssLogsFolder => Path.Combine(this.ProfileFolder, FolderNames.LogsFolder, FolderNames.VssLogsFolder);

        public string WorkingFolder => Path.Combine(this.ProfileFolder, FolderNames.WorkingFolder);

        public string MountsFolder => Path.Combine(this.WorkingFolder, FolderNames.Mounts);

        /// <summary>
        /// The agent's local databases live in its working folder.
        /// </summary>
        public string DatabaseFolder => this.WorkingFolder;

        /// <summary>
        /// While this file exists, backups keep the shadow copies they find instead of deleting them.
        /// </summary>
        public string ShadowCopyDetailsOverridePath => Path.Combine(this.OverrideFolder, "shadow_copy_details.txt");
    }
}
