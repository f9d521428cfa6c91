/*
 * Turns the positional command-line values into four named settings and builds the installer
 * download URL from the version. A missing position leaves its property null, so
 * MinimumArgumentsProvided must be checked before the values are used.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Manager.Upgrade
{
	public class Arguments
	{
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

			if (args.Count > 3)
			{
				InstallDirectory = args[3];
			}
		}

		public string Version { get; set; }
		public string Checksum { get; set; }
		public string Thumbprint { get; set; }
		public string InstallDirectory { get; set; }

		/// <summary>
		/// True only when all four values are non-empty; any argument past the fourth is ignored by
		/// the constructor.
		/// </summary>
		public bool MinimumArgumentsProvided()
		{
			return !string.IsNullOrEmpty(Version) &&
				   !string.IsNullOrEmpty(Checksum) &&
				   !string.IsNullOrEmpty(Thumbprint) &&
				   !string.IsNullOrEmpty(InstallDirectory);
		}

		/// <summary>
		/// An empty version selects the unversioned URL. Otherwise dots become underscores, so
		/// "2.1.0" yields VersionDownloadUrl + "_2_1_0.exe", and filename receives the last segment
		/// of that URL's path.
		/// </summary>
		public string GetVersionUrl(out string filename)
		{
			filename = string.Empty;

			var url = string.IsNullOrEmpty(Version)
				? Helpers.Globals.BaseDownloadUrl
				: Helpers.Globals.VersionDownloadUrl + "_" + Version.Replace(".", "_") + ".exe";

			if (string.IsNullOrEmpty(url))
			{
				return url;
			}

			Uri uri = new Uri(url);

			filename = System.IO.Path.GetFileName(uri.LocalPath);

			return url;
		}
	}
}
