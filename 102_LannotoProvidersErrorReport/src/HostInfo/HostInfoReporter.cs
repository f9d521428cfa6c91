/*
 * Runs an external troubleshooter program against the profile folder's parent and waits for it to
 * finish. It then copies the folder that program writes into a subfolder of the report destination
 * and deletes the original. GenerateReport returns the copied folder's path, or null when that
 * output is missing or any step throws. Terminate works on the same volatile process and copier
 * fields, so it can stop a copy in progress or kill a troubleshooter that is still running.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using Lannoto.Base.IO;
using Lannoto.Common.Utils.IO;
using Paths = Lannoto.Base.IO.Paths;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ErrorReport.Helpers;

namespace Lannoto.Providers.ErrorReport.HostInfo
{
	public class HostInfoReporter : IReporter, ITerminatable
	{
		private readonly IProfileFolderProvider _profileFolderProvider;

		/// <summary>
		/// Set by GenerateReport and read by Terminate; it stays null until a process is started,
		/// and Process.Start can itself return null.
		/// </summary>
		private volatile Process _process;
		private volatile DirectoryCopier _directoryCopier;

		public HostInfoReporter(IProfileFolderProvider profileFolderProvider)
		{
			_profileFolderProvider = profileFolderProvider;

			// Created here as well, so that Terminate has a copier to call even if GenerateReport
			// never runs.
			_directoryCopier = new DirectoryCopier();
		}

		public string GenerateReport(ILogProvider logProvider, string destinationDirectory)
		{
			try
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host Info Reporter - Started.");

				// Each run replaces the copier, so Terminate stops the one belonging to the latest
				// run.
				_directoryCopier = new DirectoryCopier();

				// The folder path is wrapped in quotes so that a path containing spaces reaches
				// the program as a single argument.
				var startInfo = new ProcessStartInfo
				{
					FileName = Globals.TroubleshooterProgramName,
					Arguments = "\"" + _profileFolderProvider.ProfileFolderParent + "\"",
					WorkingDirectory = Environment.CurrentDirectory,
					CreateNoWindow = true,
					UseShellExecute = false
				};
				_process = Process.Start(startInfo);

				if (_process != null)
				{
					// Blocks until the troubleshooter ends on its own or Terminate kills it.
					_process.WaitForExit();
				}

				// The troubleshooter writes its output to a fixed-name folder under the same
				// parent folder it was given as its argument.
				var troubleshooterOutputPath = Paths.Combine(_profileFolderProvider.ProfileFolderParent, "VellarelTroubleshootingFolder-HOST");
				var destinationPath = Paths.Combine(destinationDirectory, Globals.TroubleshooterFolderName);

				if (FolderOp.Exists(troubleshooterOutputPath) == false)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host Info Reporter - Could not Locate Troubleshooter Output at: " + troubleshooterOutputPath + " - Skipping.");
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host Info Reporter - Finished.");
					return null;
				}

				if (FolderOp.Exists(destinationPath) == false)
				{
					FolderOp.Create(destinationPath);
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host Info Reporter - Copying Troubleshooter Output Contents.");
				// The source is deleted only after Copy returns; if Copy throws, the catch returns
				// null and the troubleshooter output stays in place.
				_directoryCopier.Copy(troubleshooterOutputPath, destinationPath);

				if (FolderOp.Exists(troubleshooterOutputPath))
				{
					FolderOp.Delete(troubleshooterOutputPath);
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host Info Reporter - Deleting Initial Troubleshooter Directory.");
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host Info Reporter - Finished.");

				return destinationPath;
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
				// The copier is stopped first, whatever state the process is in.
				_directoryCopier.Terminate(logProvider);

				if (_process == null)
				{
					return;
				}

				// Kill on a process that has already exited throws, so finished processes are
				// skipped; if the process exits between this check and Kill, the catch logs the
				// error.
				if (_process.HasExited)
				{
					return;
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host Info Reporter Process - Terminating.");

				_process.Kill();
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
			}
		}
	}
}
