/*
 * Builds an error report package by having the provider create the local segment, polling until it
 * leaves InProgress, saving the user's details as JSON, gathering per-host segments and merging
 * the collected files into one package. GenerateErrorReport blocks for the whole run and publishes
 * its outcome only through ReportCompletedDetails. AbortErrorReport can be called during that run:
 * it sets the shared aborted flag, which GenerateErrorReport checks between steps. Every exit path
 * ends in DeleteAgentSegmentFolder, which clears the segment working folder once an abort, a
 * finished merge or an error has happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.ErrorReport;
using Lannoto.Providers.ErrorReport.Helpers;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Networking;

namespace Lannoto.Apps.ErrorReporter
{
    /// <summary>
    /// Holds the state of one report run; only the constructor clears aborted, so after an abort
    /// every later GenerateErrorReport on the same instance returns at its first check.
    /// </summary>
    public class AppErrorReportManager
    {
        /// <summary>
        /// Both are read through programContext on each access, so they follow whatever logger and
        /// profile folders the context holds at that moment.
        /// </summary>
        private ILogProvider logProvider => programContext.Logger;
        private IProfileFolderProvider profileFolderProvider => programContext.ProfileFolderProvider;

        readonly ProgramContext programContext;
        private IErrorReportProvider errorReportProvider;

        /// <summary>
        /// Hosts whose segments the transfer loop gathers; the constructor starts it empty.
        /// </summary>
        private List<Host> _hosts;


        //Generate Error Report Details
        private bool aborted;
        /// <summary>
        /// Volatile so a value written on the thread running generation or abort is seen by other
        /// threads without locking; null until a run succeeds, fails or is aborted.
        /// </summary>
        public volatile IReportDetails ReportCompletedDetails;

        public AppErrorReportManager(ProgramContext programContext)
        {
            // Must be assigned first, because GetConfig reaches the profile folders through
            // programContext.
            this.programContext = programContext;
            IConfig config = GetConfig();
            this.errorReportProvider = new ErrorReportProvider(logProvider, profileFolderProvider, config);
            _hosts = new List<Host>();
            aborted = false;
        }

        /// <summary>
        /// Opens the profile's config SQLite database, with foreign keys off and an empty password,
        /// and wraps it in a ConfigProvider for the error report provider.
        /// </summary>
        private IConfig GetConfig()
        {
            var connectionString = new ConnectionStringDetails
                                       {
                                           DataSource = this.profileFolderProvider.ConfigDatabasePath,
                                           ForeignKeySupport = false,
                                           Password = string.Empty
                                       };

            var database = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
            var dataBuilder = new DataDefinitionBuilder(database, connectionString);

            IConfig config = new ConfigProvider(database, dataBuilder, connectionString);
            return config;
        }

        public void AbortErrorReport()
        {
            try
            {
                // Set before anything else so a running GenerateErrorReport stops at its next
                // check; with aborted true, the false arguments below still lead to deletion. An
                // exception from the provider abort is only logged, so ReportCompletedDetails may
                // be left unset.
                this.aborted = true;
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Abort.");

                //Cancel the Sequential Error Report Processes
                this.errorReportProvider.AbortErrorReport();

                //Set A Default Report Details
                this.ReportCompletedDetails = new ReportDetails() { Status = ReportStatus.Aborted };

                //Delete the Sequential Segment
                this.DeleteAgentSegmentFolder(false, false);

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Sequential Abort Completed.");
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }


        public void GenerateErrorReport(string sessionToken, IReportSettings reportSettings, IReportUserDetails reportUserDetails)
        {
            try
            {
                if (string.IsNullOrEmpty(reportSettings.PackageFileName))
                {
                    reportSettings.PackageFileName = string.IsNullOrEmpty(reportUserDetails.Email) ? string.Empty : reportUserDetails.Email;
                }

                //Agent Thread - GetDb
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Async Report Segment Generation.");
                if (this.aborted) return;
                // The local segment takes the caller's include flags but the fixed name "AGENT",
                // the same key AllReportsCompleted stores it under.
                this.errorReportProvider.BuildReportSegment(new ReportSettings()
                {
                    Excludes = reportSettings.Excludes,
                    IncludeSystemInfo = reportSettings.IncludeSystemInfo,
                    IncludeTempAbs = reportSettings.IncludeTempAbs,
                    IncludeTempFlr = reportSettings.IncludeTempFlr,
                    IncludeTransferTemp = reportSettings.IncludeTransferTemp,
                    IncludeTroubleshooterScripts = reportSettings.IncludeTroubleshooterScripts,
                    IncludeTemp = reportSettings.IncludeTemp,
                    PackageFileName = "AGENT",
                }, false);
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Sequential Async Report Segment Generation Complete.");
                if (this.aborted) return;

                //Agent Thread - Wait for Sequential Reports to Complete
                Thread.Sleep(15000);
                Dictionary<string, IReportDetails> reportDetails;
                while (!this.AllReportsCompleted(sessionToken, out reportDetails))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "One or more Report Segments are Unfinished - Waiting 15 Seconds.");
                    if (this.aborted) return;
                    Thread.Sleep(15000);
                }

                if (this.aborted) return;

                var reports = new List<string>();

                //Agent Thread - User Details
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Saving User Details to Disk.");
                // The JSON goes into the segment folder and joins the merge list; a failed write
                // returns null, so the package is built without it.
                var userDetails = this.SerializeUserDetails(reportUserDetails, this.profileFolderProvider.ErrorReportFolderSegment);
                if (!string.IsNullOrEmpty(userDetails))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Saved User Details Successfully.");
                    reports.Add(userDetails);
                }
                else
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not Save User Details.");
                }

                //Agent Thread - File Transfers
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Report Segment File Transfer.");
                foreach (var host in this._hosts)
                {
                    if (this.aborted) break;

                    Host hostClosure = host;
                    // Hosts on this machine are skipped, since the local segment is added from the
                    // provider after the loop.
                    if (NetworkingUtilities.IsLocalIpAddress(host.HostAddress)) continue; //sub agent on the same machine
                    var report = reportDetails.SingleOrDefault(x => x.Key.Equals(hostClosure.HostAddress));

                    // CL Build 27460 - Additional safeguard for missing local folder path. 
                    if (!FolderOp.Exists(this.profileFolderProvider.ErrorReportFolderSegment))
                    {
                        FolderOp.Create(this.profileFolderProvider.ErrorReportFolderSegment);
                    }
                    // Failed or aborted host segments never reach the merge list.
                    if (report.Value.Status == ReportStatus.Failed)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "SubAgent Error Report Failed to Generate - Host:" + host.HostName + " (" + host.HostAddress + ") - Skipping File Transfer.");
                        continue;
                    }
                    else if(report.Value.Status == ReportStatus.Aborted)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "SubAgent Error Report Aborted - Host:" + host.HostName + " (" + host.HostAddress + ") - Skipping File Transfer.");
                        continue;
                    }

                    //Downloaded In-Process
                    var partialFilePath = Paths.Combine(this.profileFolderProvider.ErrorReportFolderSegment, Path.GetFileNameWithoutExtension(report.Value.Directory) + ".partial");

                    //Downloaded Complete
                    var filePath = Paths.Combine(this.profileFolderProvider.ErrorReportFolderSegment, Path.GetFileNameWithoutExtension(report.Value.Directory) + ".zip");

                    var segmentTransport = (SegmentTransport)null;
                    if (segmentTransport is null || segmentTransport.Status != ReportStatus.Succeeded)
                    {
                        if (FileOp.Exists(partialFilePath))
                        {
                            //Delete the Partial, if Error Occured
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Partial Report.");
                            FileOp.SafeDelete(partialFilePath);

                            continue;
                        }
                    }

                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Download Complete.");
                    if (segmentTransport != null)
                    {
                        FileOp.SafeMove(partialFilePath, filePath); //File Rename

                        // Only a segment whose checksum matches the one its host reported is
                        // merged; a mismatched file stays in the segment folder until cleanup
                        // deletes it.
                        if (FileHelper.GenerateChecksum(filePath) == report.Value.Checksum)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Report Segment Checksum Verification Successful.");
                            reports.Add(filePath);
                        }
                        else
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Report Segment Checksum Verification Failed.");
                        }
                    }
                }

                //Agent Thread - add local files
                if (this.errorReportProvider.ReportDetails.Status == ReportStatus.Succeeded)
                {
                    reports.Add(this.errorReportProvider.ReportDetails.Directory);
                }

                //Agent Thread - Report Completed
                if (!this.aborted)
                {
                    this.ReportCompletedDetails = this.errorReportProvider.MergeReportSegments(reportSettings.PackageFileName, reports);
                    FileHelper.GrantFullControl(this.ReportCompletedDetails.Directory, this.logProvider);
                }
                this.DeleteAgentSegmentFolder(true, false);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                // Any exception, including one rethrown by AllReportsCompleted, ends the run as
                // Failed, and errorOccured forces deletion of the segment folder.
                this.ReportCompletedDetails = new ReportDetails() {Status = ReportStatus.Failed};
                this.DeleteAgentSegmentFolder(false, true);
            }
        }

        /// <summary>
        /// Returns the written path, or null when the cast to the concrete ReportUserDetails or the
        /// write fails; another IReportUserDetails implementation takes the null path.
        /// </summary>
        private string SerializeUserDetails(IReportUserDetails reportUserDetails, string directory)
        {
            try
            {
                var userDetails = (ReportUserDetails)reportUserDetails;
                var userDetailsPath = (Paths.Combine(directory, "UserDetails.json"));
                new JsonSerializer().SerializeToDisk(userDetails, userDetailsPath);
                return userDetailsPath;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return null;
            }
        }

        /// <summary>
        /// Deletes when at least one of aborted, mergeComplete or errorOccured is true; the
        /// existence check keeps a second call, for example an abort after a merge, from reaching
        /// Delete for a folder already gone.
        /// </summary>
        private void DeleteAgentSegmentFolder(bool mergeComplete, bool errorOccured)
        {
            try
            {
                //3 conditions can result in cleanup - whether merge occured or the agent aborted, or an error occured.
                //aborted, mergeComplete, errorOccured
                //T, T, T
                //T, F, T
                //T, F, F
                //F, T, T
                //F, T, F
                //F, F, T

                //F, F, F - All three conditions must be false to do nothing
                if (!this.aborted && !mergeComplete && !errorOccured) return;

                //Delete the Folder
                if (!FolderOp.Exists(this.profileFolderProvider.ErrorReportFolderSegment)) return; //Also required as it is dirty delete
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Agent Segment Folder.");
                FolderOp.Delete(this.profileFolderProvider.ErrorReportFolderSegment);

            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Only a status of InProgress counts as unfinished, so Failed or Aborted ends the wait; a
        /// freshly built dictionary keyed by "AGENT" is returned so callers can look segments up by
        /// key. Exceptions are logged and rethrown so the caller's catch marks the run Failed.
        /// </summary>
        private bool AllReportsCompleted(string sessionToken, out Dictionary<string, IReportDetails> reportDetails)
        {
            try
            {
                reportDetails = new Dictionary<string, IReportDetails>();
                bool isAllComplete = true;

                reportDetails.Add("AGENT", errorReportProvider.ReportDetails);
                if (errorReportProvider.ReportDetails.Status == ReportStatus.InProgress)
                {
                    isAllComplete = false;
                }

                return isAllComplete;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }
    }
}
