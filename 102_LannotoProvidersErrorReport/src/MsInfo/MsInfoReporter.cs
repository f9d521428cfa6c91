/*
 * Produces a system information report by running the program at Globals.MsInfoLocation with /nfo,
 * writing a file into the destination folder. It is skipped on Server Core, which is detected by
 * the absence of the explorer file under the system root. Waiting is bounded by polling, and
 * Terminate kills a process that is still running.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.ErrorReport.MsInfo
{
	public class MsInfoReporter : IReporter, ITerminatable
	{
		private volatile Process process;

		public string GenerateReport(ILogProvider logProvider, string destinationDirectory)
		{
			try
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "MsInfo Reporter - Started.");

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "MsInfo Reporter - Checking if Host is Server Core.");

				// Defaults to Server Core; a missing system root variable also leads to a skip.
				var isHostServerCore = true;
				var systemRootDirectory = Environment.GetEnvironmentVariable(Globals.SystemRoot);
				if ((systemRootDirectory != null) && FileOp.Exists(Paths.Combine(systemRootDirectory, Globals.ExplorerFileName)))
				{
					isHostServerCore = false;
				}

				if (isHostServerCore == true)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "MsInfo Reporter - Host is Server Core - Skipping MsInfoReport.");
					return null;
				}
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "MsInfo Reporter - Host is not Server Core - Generating MsInfoReport.");

				var msInfoReportPath = Paths.Combine(destinationDirectory, Globals.MsInfoFileName);

				var programPath = Globals.MsInfoLocation;
				var startInfo = new ProcessStartInfo
				{
					FileName = programPath,
					Arguments = "/nfo \"" + msInfoReportPath + "\"",
					UseShellExecute = false
				};
				process = new Process
				{
					EnableRaisingEvents = false,
					StartInfo = startInfo
				};

				process.Start();

				// The counter is tested before it is decremented, so the loop allows 601 sleeps of
				// 500 ms, about 300.5 seconds, before giving up.
				var count = 600;

				while (!process.HasExited)
				{
					Thread.Sleep(500);

					if (count-- < 1)
					{
						break;
					}
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "MsInfo Reporter - Finished.");

				// The path is returned even after a timeout, whether or not the file was written;
				// the process is left running in that case.
				return msInfoReportPath;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

				return null;
			}
		}

		public void Terminate(ILogProvider logProvider)
		{
			try
			{
				if (process == null)
				{
					return;
				}

				if (process.HasExited)
				{
					return;
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "MsInfo Reporter Process - Terminating.");

				process.Kill();
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
			}
		}
	}
}
