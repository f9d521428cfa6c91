/*
 * Downloads the installer chosen by Arguments.GetVersionUrl into the upgrade folder under the
 * fixed installer name and returns that local path; network and file errors propagate to the
 * caller.
 */
using Lannoto.EndPointBackup.Manager.Upgrade.Helpers;
using System;
using System.IO;
using System.Net;

namespace Lannoto.EndPointBackup.Manager.Upgrade
{
	public static class Download
	{
		public static string Execute(Arguments arguments)
		{
			var url = arguments.GetVersionUrl(out var filename);

			var path = Path.Combine(Globals.UpgradeFolder, Globals.OrigianlInstallerName);

			Logger.Info($"URL: {url}");

			Logger.Info($"Destination path: {path}");

			using (WebClient webClient = new WebClient())
			{
				webClient.DownloadFile(new Uri(url), path);
			}

			return path;
		}
	}
}
