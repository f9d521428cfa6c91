/*
 * Drives one error-report run for the local agent. GenerateErrorReport asks the error-report
 * provider to build a segment and polls it every 15 seconds until it stops running. It then writes
 * the user's details as JSON into the segment folder, merges the files into one package and
 * publishes the outcome in ReportCompletedDetails. AbortErrorReport can be called while a run is
 * in progress: it raises the shared aborted flag, which the run checks between stages and inside
 * its wait loop. The constructor wires up logging, configuration from a SQLite database and the
 * provider that both paths share. Most exit paths end by removing the segment folder; an abort
 * noticed before the merge returns early and leaves that cleanup to AbortErrorReport.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.ErrorReport;
using Lannoto.Providers.ErrorReport.Helpers;
using Lannoto.Providers.Logging;
using Lannoto.Providers.SqliteManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Apps.ErrorReporter
{
    public class AppErrorReportManager
    {
        #region properties

        #region state

        /// <summary>
        /// Set by AbortErrorReport and reset only by the constructor, so once an instance is
        /// aborted, later runs return at their first check. GenerateErrorReport reads it at each
        /// stage boundary.
        /// </summary>
        private bool aborted;
        /// <summary>
        /// Holds the merged package details, or a bare ReportDetails whose only set field is Status
        /// (Aborted or Failed). Marked volatile so a thread polling it sees the latest assignment.
        /// </summary>
        public volatile IReportDetails ReportCompletedDetails;

        #endregion

        #region logging

        private readonly ILogProvider logProvider;

        #endregion

        #region providers

        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IErrorReportProvider errorReportProvider;

        #endregion

        #region data

        private List<Host> _hosts;

        #endregion

        #endregion

        /// <summary>
        /// Order matters: GetConfig needs the log provider and reads
        /// profileFolderProvider.ConfigDatabasePath, so both must be set before it is called.
        /// </summary>
        public AppErrorReportManager(IProfileFolderProvider profileFolderProvider)
        {
            logProvider = new LogProvider("ErrorReporter.log");

            this.profileFolderProvider = profileFolderProvider;

            var config = this.GetConfig();

            errorReportProvider = new ErrorReportProvider(logProvider, profileFolderProvider, config);

            _hosts = new List<Host>();

            this.aborted = false;
        }

        /// <summary>
        /// Builds a SQLite-backed config provider on the profile's config database, with
        /// foreign-key support off. It is returned as the IConfig handed to the report provider.
        /// </summary>
        private IConfig GetConfig()
        {
            var connectionStringDetails = new ConnectionStringDetails()
            {
                DataSource = this.profileFolderProvider.ConfigDatabasePath,
                ForeignKeySupport = false,
                Password = ""
            };
            var database = new SqliteProvider();
            var dataDefinitionBuilder = new DataDefinitionBuilder(database, connectionStringDetails);
            var configProvider = new ConfigProvider(database, dataDefinitionBuilder, connectionStringDetails, logProvider);
            return configProvider;
        }

        /// <summary>
        /// Sets the flag first so a concurrent GenerateErrorReport stops at its next check, then
        /// stops the provider's build, publishes Aborted and deletes the segment folder. Failures
        /// are only logged; the caller never sees an exception.
        /// </summary>
        public void AbortErrorReport()
        {
            try
            {
                this.aborted = true;

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Abort.");

                this.errorReportProvider.AbortErrorReport();

                this.ReportCompletedDetails =
                    new ReportDetails()
                    {
                        Status = ReportStatus.Aborted
                    };

                // Passing false for both flags still deletes, because aborted is now true and
                // DeleteAgentSegmentFolder proceeds when any of its three conditions holds.
                this.DeleteAgentSegmentFolder(false, false);
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Sequential Abort Completed.");
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Runs on the caller's thread and blocks for at least 15 seconds, plus 15 more for each
        /// poll that finds the segment still running. The outcome arrives through
        /// ReportCompletedDetails rather than a return value, and exceptions caught here become a
        /// Failed status.
        /// </summary>
        public void GenerateErrorReport(string sessionToken, IReportSettings reportSettings, IReportUserDetails reportUserDetails)
        {
            try
            {
                // A caller-supplied name is kept; otherwise the user's email is used, and a null
                // email becomes an empty string, so PackageFileName is not null afterwards.
                if (string.IsNullOrEmpty(reportSettings.PackageFileName))
                {
                    reportSettings.PackageFileName = string.IsNullOrEmpty(reportUserDetails.Email) ? "" : reportUserDetails.Email;
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Async Report Segment Generation.");

                if (aborted)
                {
                    return;
                }

                // The local segment is built under the fixed name AGENT, not the package name,
                // with the include flags and excludes copied from the caller's settings.
                this.errorReportProvider.BuildReportSegment(
                    new ReportSettings()
                    {
                        Excludes = reportSettings.Excludes,
                        IncludeSystemInfo = reportSettings.IncludeSystemInfo,
                        IncludeTempAbs = reportSettings.IncludeTempAbs,
                        IncludeTempFlr = reportSettings.IncludeTempFlr,
                        IncludeTransferTemp = reportSettings.IncludeTransferTemp,
                        IncludeTroubleshooterScripts = reportSettings.IncludeTroubleshooterScripts,
                        IncludeTemp = reportSettings.IncludeTemp,
                        PackageFileName = "AGENT",
                    },
                    false);

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Sequential Async Report Segment Generation Complete.");

                if (aborted)
                {
                    return;
                }

                // Gives the build a head start before the first status check.
                Thread.Sleep(TimeSpan.FromSeconds(15));

                Dictionary<string, IReportDetails> reportDetails;
                // Waits only while the status is Running. Failed or Aborted also ends the wait,
                // and the Complete check further down then decides whether the segment is merged.
                while (!this.AllReportsCompleted(sessionToken, out reportDetails))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "One or more Report Segments are Unfinished - Waiting 15 Seconds.");

                    if (!aborted)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(15));
                    }
                    else
                    {
                        return;
                    }
                }

                if (aborted)
                {
                    return;
                }

                var reportSegments = new List<string>();

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Saving User Details to Disk.");
                // The file lands in the segment folder that is deleted after the merge. A null
                // return means serialization failed, and the package is merged without it.
                var usrDetailsFileName = this.SerializeUserDetails(reportUserDetails, this.profileFolderProvider.ErrorReportFolderSegment);

                if (!string.IsNullOrEmpty(usrDetailsFileName))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Saved User Details Successfully.");
                    reportSegments.Add(usrDetailsFileName);
                }
                else
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not Save User Details.");
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Report Segment File Transfer.");
                foreach (var host in _hosts)
                {
                    if (aborted)
                    {
                        break;
                    }

                    var hostClosure = host;

                    if (NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                    {
                        continue;
                    }

                    var hostReportDetails = reportDetails.SingleOrDefault(x => x.Key.Equals(hostClosure.HostAddress));

                    if (!FolderOp.Exists(profileFolderProvider.ErrorReportFolderSegment))
                    {
                        FolderOp.Create(profileFolderProvider.ErrorReportFolderSegment);
                    }

                    if (hostReportDetails.Value.Status == ReportStatus.Failed)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "SubAgent Error Report Failed to Generate - Host:" + host.HostName + " (" + host.HostAddress + ") - Skipping File Transfer.");
                        continue;
                    }

                    if (hostReportDetails.Value.Status == ReportStatus.Aborted)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "SubAgent Error Report Aborted - Host:" + host.HostName + " (" + host.HostAddress + ") - Skipping File Transfer.");
                        continue;
                    }

                    var partialFilePath = Paths.Combine(profileFolderProvider.ErrorReportFolderSegment, System.IO.Path.GetFileNameWithoutExtension(hostReportDetails.Value.Directory) + ".partial");
                    var downloadedFilePath = Paths.Combine(profileFolderProvider.ErrorReportFolderSegment, System.IO.Path.GetFileNameWithoutExtension(hostReportDetails.Value.Directory) + ".zip");

                    SegmentTransport st = null;
                    var ex = false;

                    if (st == null || ex || st.Status != ReportStatus.Complete)
                    {
                        if (FileOp.Exists(partialFilePath))
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Partial Report.");
                            FileOp.SafeDelete(partialFilePath);
                            continue;
                        }
                    }

                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Download Complete.");

                    if (st != null)
                    {
                        FileOp.SafeMove(partialFilePath, downloadedFilePath, false);

                        if (FileHelper.GenerateChecksum(downloadedFilePath) == hostReportDetails.Value.Checksum)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Report Segment Checksum Verification Successful.");
                            reportSegments.Add(downloadedFilePath);
                        }
                        else
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Report Segment Checksum Verification Failed.");
                        }
                    }
                }

                // Only a Complete segment adds its directory. After a Failed build the merge still
                // runs, with just the user-details file or with an empty list.
                if (errorReportProvider.ReportDetails.Status == ReportStatus.Complete)
                {
                    reportSegments.Add(this.errorReportProvider.ReportDetails.Directory);
                }

                // Skipped after an abort, so the Aborted status published by AbortErrorReport is
                // not replaced by a merge result.
                if (!aborted)
                {
                    this.ReportCompletedDetails = this.errorReportProvider.MergeReportSegments(reportSettings.PackageFileName, reportSegments);
                    FileHelper.GrantFullControl(this.ReportCompletedDetails.Directory, this.logProvider);
                }

                // mergeComplete is true here, so the folder is deleted even when the merge was
                // skipped because of an abort seen in the host loop.
                this.DeleteAgentSegmentFolder(true, false);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                // Any earlier result is replaced with Failed, and errorOccured is passed so the
                // segment folder is removed.
                this.ReportCompletedDetails =
                    new ReportDetails()
                    {
                        Status = ReportStatus.Failed
                    };

                this.DeleteAgentSegmentFolder(false, true);
            }
        }

        /// <summary>
        /// Casts to the concrete ReportUserDetails and writes UserDetails.json into directory.
        /// Another IReportUserDetails type, or any write error, is logged and returns null instead
        /// of throwing.
        /// </summary>
        private string SerializeUserDetails(IReportUserDetails reportUserDetails, string directory)
        {
            try
            {
                var usrDetails = (ReportUserDetails)reportUserDetails;

                var filePath = Paths.Combine(directory, "UserDetails.json");

                new JsonSerializer().SerializeToDisk(usrDetails, filePath);
                return filePath;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return null;
            }
        }

        /// <summary>
        /// Deletes only if the run was aborted, the merge finished or an error occurred; with all
        /// three false it does nothing. Example: AbortErrorReport passes (false, false), but
        /// aborted is true, so the folder goes. A missing folder is skipped and delete errors are
        /// only logged.
        /// </summary>
        private void DeleteAgentSegmentFolder(bool mergeComplete, bool errorOccured)
        {
            try
            {
                if (!aborted && !mergeComplete && !errorOccured)
                {
                    return;
                }

                if (!FolderOp.Exists(this.profileFolderProvider.ErrorReportFolderSegment))
                {
                    return;
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Agent Segment Folder.");

                FolderOp.Delete(this.profileFolderProvider.ErrorReportFolderSegment);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Tracks the local segment only: the dictionary gets one entry, AGENT, mapped to the
        /// provider's current details, and the result is false while that status is Running.
        /// Exceptions are logged and rethrown, reaching GenerateErrorReport's catch so the run ends
        /// as Failed.
        /// </summary>
        private bool AllReportsCompleted(string sessionToken, out Dictionary<string, IReportDetails> reportDetails)
        {
            try
            {
                reportDetails = new Dictionary<string, IReportDetails>();

                var completed = true;

                reportDetails.Add("AGENT", errorReportProvider.ReportDetails);

                if (errorReportProvider.ReportDetails.Status == ReportStatus.Running)
                {
                    completed = false;
                }

                return completed;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }
    }
}
