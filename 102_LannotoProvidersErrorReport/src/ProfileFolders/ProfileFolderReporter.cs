/*
 * Copies selected profile folders into a ProfileFolder subfolder of the report destination, then
 * clears sensitive rows from the copied config database. GenerateReport calls CopyMultiple, which
 * merges ProfileFolderBuilder's excludes with those from the settings and copies each include to a
 * path mapped relative to the profile root. StripProtectedDataFromConfig then runs on the copy,
 * never on the source. If stripping fails, the copy is deleted so the report does not carry it.
 * Terminate stops the copier that GenerateReport shares with it, and GenerateReport returns null
 * if any step throws.
 */
using System;
using System.Linq;
using System.Reflection;

using Lannoto.Base.IO;
using Lannoto.Common.Utils.IO;
using Paths = Lannoto.Base.IO.Paths;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ErrorReport.Helpers;

using System.Data.SQLite;

namespace Lannoto.Providers.ErrorReport.ProfileFolders
{
	public class ProfileFolderReporter : IReporter, ITerminatable
	{
		private readonly IProfileFolderProvider profileFolderProvider;
		private readonly IReporterBuilderSettings reporterBuilderSettings;

		/// <summary>
		/// Replaced on every run, so Terminate acts on the copier currently in use.
		/// </summary>
		private volatile DirectoryCopier directoryCopier;

		public ProfileFolderReporter(IProfileFolderProvider profileFolderProvider, IReporterBuilderSettings reporterBuilderSettings)
		{
			this.profileFolderProvider = profileFolderProvider;
			this.reporterBuilderSettings = reporterBuilderSettings;

			directoryCopier = new DirectoryCopier();
		}

		public string GenerateReport(ILogProvider logProvider, string destinationDirectory)
		{
			try
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - Started.");

				directoryCopier = new DirectoryCopier();

				// This path is returned even when CopyMultiple copies nothing.
				var reportDest = Paths.Combine(destinationDirectory, Globals.ProfileFolder);
				CopyMultiple(reportDest, logProvider);

				var configDataCopyPath = Paths.Combine(reportDest, Globals.ConfigDataPartial);

				if (FileOp.Exists(configDataCopyPath))
				{
					// A copy that could not be cleaned is deleted rather than left in the report.
					if (!StripProtectedDataFromConfig(logProvider, configDataCopyPath))
					{
						FileOp.SafeDelete(configDataCopyPath);
					}						
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - Finished.");

				return reportDest;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

				return null;
			}
		}

		/// <summary>
		/// Returns true only when both the delete and the VACUUM succeed. It returns false for a
		/// missing file or for any exception, for example a missing ProtectedData table, and the
		/// exception details are not logged.
		/// </summary>
		static bool StripProtectedDataFromConfig(ILogProvider logProvider, string filePath)
		{
			try
			{
				if (FileOp.Exists(filePath) == false)
				{
					return false;
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - ConfigData Detected - Stripping Protected Data.");

				var sqliteConnectionString = new SQLiteConnectionStringBuilder();
				sqliteConnectionString.DataSource = filePath;

				using (var conn = new SQLiteConnection(sqliteConnectionString.ConnectionString))
				{
					// In .NET Framework 4.8.1 this only works with ParseViaFramework enabled
					conn.ParseViaFramework = true;

					conn.Open();

					using (var cmd = new SQLiteCommand("DELETE FROM ProtectedData", conn))
					{
						cmd.ExecuteNonQuery();
					}

					// VACUUM rebuilds the database file, so pages freed by the delete are not left
					// in the file.
					using (var vacuumCmd = new SQLiteCommand("VACUUM", conn))
					{
						vacuumCmd.ExecuteNonQuery();
					}
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - Protected Data Stripped Successfully.");

				return true;
			}
			catch (Exception)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Profile Folder Reporter - Failed to Strip Protected Data.");

				return false;
			}
		}

		void CopyMultiple(string destinationFolder, ILogProvider logProvider)
		{
			var builder = new ProfileFolderBuilder(logProvider, profileFolderProvider);

			// The excludes are copied into a mutable list so that matched entries can be removed
			// without altering the builder's own output.
			var excludes = Enumerable.ToList(builder.BuildExcludes());
			if (reporterBuilderSettings.Excludes != null)
			{
				excludes.AddRange(reporterBuilderSettings.Excludes);
			}

			// Goes two levels above ErrorReportFolder, so for A\B\C the root is A. This root is
			// the base given to RelativePathMapper for every include.
			var profileFolderRoot = Paths.GetDirectoryName(Paths.GetDirectoryName(profileFolderProvider.ErrorReportFolder));

			foreach (var fullPath in builder.BuildIncludes(reporterBuilderSettings))
			{
				// An include equal to an exclude is skipped, and that exclude is then removed so
				// it no longer filters later copies. Duplicate matching excludes make
				// SingleOrDefault throw, which ends in GenerateReport's catch.
				var reportedExclude = Enumerable.SingleOrDefault(excludes, (x) => x.Equals(fullPath));
				if (reportedExclude != null)
				{
					excludes.Remove(reportedExclude);
				}
				else
				{
					var pathMapper = new RelativePathMapper(profileFolderRoot, destinationFolder);
					var destinationPath = pathMapper.MapPath(fullPath);

					// The excludes still left in the list are passed down to filter the contents
					// of this copy.
					directoryCopier.Copy(fullPath, destinationPath, excludes);
				}
			}
		}

		public void Terminate(ILogProvider logProvider)
		{
			try
			{
				directoryCopier.Terminate(logProvider);
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
			}
		}
	}
}
