/*
 * Downloads the installer named by the arguments into UpgradeFolder under its URL file name and
 * returns the local path. WebClient overwrites an existing file, and any download error propagates
 * to the caller.
 */
using System;
using System.Net;
using System.IO;

using Lannoto.Installers.Upgrade.Helpers;

namespace Lannoto.Installers.Upgrade
{
    public static class Download
    {
        public static string Execute(Arguments arguments)
        {
            string filename;
            string downloadUrl = arguments.GetVersionUrl(out filename);
            string filePath = Path.Combine(Globals.UpgradeFolder, filename);

            using (var webClient = new WebClient())
            {
                webClient.DownloadFile(new Uri(downloadUrl), filePath);
            }

            return filePath;
        }
    }
}
