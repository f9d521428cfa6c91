/*
 * Collects log lines in memory, echoing each one to the console, and writes the buffer to the
 * upgrade log file only when Dump is called; both methods swallow their own errors. Each Dump
 * overwrites the file with everything logged so far.
 */
using System;
using System.IO;
using System.Text;

namespace Lannoto.EndPointBackup.Manager.Upgrade.Helpers
{
	public static class Logger
	{
		private static readonly StringBuilder StringBuilder = new StringBuilder();

		public static void Info(string message)
		{
			try
			{
				Console.WriteLine(message);

				StringBuilder.Append(string.Format("{0} ", DateTime.Now)
					+ message + Environment.NewLine);
			}
			catch
			{
			}
		}

		public static void Dump()
		{
			try
			{
				var filepath = Path.Combine(Globals.LannotoUpgradeToolLogPath, Globals.UpgradeLogFileName);
				File.WriteAllText(filepath, StringBuilder.ToString());
			}
			catch
			{
			}
		}
	}
}
