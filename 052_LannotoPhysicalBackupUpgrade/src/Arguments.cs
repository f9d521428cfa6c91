/*
 * Turns the tool's positional command-line arguments into named settings, checks that all four are
 * present, and builds the installer download URL from the version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.PhysicalBackup.Upgrade.Helpers;

namespace Lannoto.PhysicalBackup.Upgrade
{
    public class Arguments
    {
        /// <summary>
        /// Positions are fixed: version, checksum, thumbprint, install directory. A missing
        /// position leaves its property null, and extra arguments are ignored.
        /// </summary>
        public Arguments(IList<string> args)
        {
            if (args.Count > 0)
                Version = args[0];
            if (args.Count > 1)
                Checksum = args[1];
            if (args.Count > 2)
                Thumbprint = args[2];
            if (args.Count > 3)
                InstallDirectory = args[3];
        }

        public string Version { get; set; }
        public string Checksum { get; set; }
        public string Thumbprint { get; set; }
        public string InstallDirectory { get; set; }

        public bool MinimumArgumentsProvided()
        {
            return !string.IsNullOrEmpty(Version) &&
                   !string.IsNullOrEmpty(Checksum) && 
                   !string.IsNullOrEmpty(Thumbprint) && 
                   !string.IsNullOrEmpty(InstallDirectory);
        }

        public string GetVersionUrl(out string filename)
        {
            filename = string.Empty;
            // A version such as 6.2.1 becomes VersionDownloadUrl plus _6_2_1.exe. An empty version
            // falls back to the unversioned installer URL.
            var url = string.IsNullOrEmpty(Version) ? Globals.BaseDownloadUrl : Globals.VersionDownloadUrl + "_" + Version.Replace(".", "_") + ".exe";
            if (string.IsNullOrEmpty(url)) return url;
            var uri = new Uri(url);
            filename = Path.GetFileName(uri.LocalPath);

            return url;
        }
    }
}
