/*
 * Holds the three positional command-line values (version, checksum and thumbprint) and turns the
 * version into the installer download URL and its local file name.
 */
using System;
using System.Collections.Generic;

using Lannoto.Installers.Upgrade.Helpers;

namespace Lannoto.Installers.Upgrade
{
    public class Arguments
    {
        /// <summary>
        /// Positions are fixed: index 0 is the version, 1 the checksum and 2 the thumbprint. Extra
        /// arguments are ignored, and missing ones stay null.
        /// </summary>
        public Arguments(IList<string> args)
        {
            if (args.Count > 0)
            {
                Version = args[0];
            }

            if (args.Count > 1)
            {
                Checksum = args[1];
            }

            if (args.Count > 2)
            {
                Thumbprint = args[2];
            }
        }

        public string Version { get; set; }
        public string Checksum { get; set; }
        public string Thumbprint { get; set; }

        public bool MinimumArgumentsProvided()
        {
            // All three must be non-empty. HandlePrerequisites stops the run at this check.
            return !string.IsNullOrEmpty(Version) && !string.IsNullOrEmpty(Checksum) && !string.IsNullOrEmpty(Thumbprint);
        }

        public string GetVersionUrl(out string filename)
        {
            filename = string.Empty;
            string downloadUrl;

            if (string.IsNullOrEmpty(Version))
            {
                downloadUrl = Globals.BaseDownloadUrl;
            }
            else
            {
                // Dots become underscores, so version 5.1.2 gives VersionDownloadUrl followed by
                // _5_1_2.exe.
                downloadUrl = $"{Globals.VersionDownloadUrl}_{Version.Replace(".", "_")}.exe";
            }

            if (string.IsNullOrEmpty(downloadUrl))
            {
                return downloadUrl;
            }

            var uri = new Uri(downloadUrl);
            // The file name is the last segment of the URL path, and Download uses it as the local
            // file name.
            filename = System.IO.Path.GetFileName(uri.LocalPath);

            return downloadUrl;
        }
    }
}
