using System;
using System.Linq;
using Lannoto.WindowsAgent.Contracts.Interfaces;

namespace Lannoto.WindowsAgent.Common
{
    /// <summary>
    /// Facts about the machine the agent runs on, and names derived from volume names.
    /// </summary>
    public static class OsHelpers
    {
        private static readonly char[] InvalidFileNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// True on Windows NT 6.1 (Windows Server 2008 R2 and Windows 7), which cannot boot UEFI
        /// machines in Hyper-V. The folder paths are not consulted.
        /// </summary>
        public static bool IsLocalWindows2008R2(IFolderPaths folderPaths)
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 1;
        }

        /// <summary>
        /// A file name from a volume name: characters a file name cannot hold become '_', and
        /// leading and trailing ones are dropped, so \\?\Volume{id}\ gives Volume{id}.
        /// </summary>
        public static string NormaliseFileName(string name)
        {
            var chars = name.Select(c => InvalidFileNameChars.Contains(c) ? '_' : c).ToArray();
            return new string(chars).Trim('_');
        }
    }
}
