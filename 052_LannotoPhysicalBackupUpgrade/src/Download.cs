/*
 * Downloads the installer for the requested version into the upgrade folder under a fixed file
 * name and returns that local path.
 */
using System;
using System.IO;
using System.Net;
using Lannoto.PhysicalBackup.Upgrade.Helpers;

namespace Lannoto.PhysicalBackup.Upgrade
{
    public static class Download
    {
        public static string Execute(Arguments arguments)
        {
            var fileName = ""; 
            var url = arguments.GetVersionUrl(out fileName);
            var destPath = Path.Combine(Globals.UpgradeFolder, Globals.OrigianlInstallerName);
            
            Logger.Info("URL: " + url);
            Logger.Info("Destination path: " + destPath);    
            // WebClient errors propagate to the caller, and the download uses the TLS protocols
            // set earlier on ServicePointManager.
            using (var wc = new WebClient())
            {
                wc.DownloadFile(new Uri(url), destPath);
            }       

            return destPath;
        }
    }
}
