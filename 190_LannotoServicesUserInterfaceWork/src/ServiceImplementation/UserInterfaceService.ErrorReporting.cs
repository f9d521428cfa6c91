/*
 * Drives the error-report flow of the UI service. InitiateErrorReportGeneration gathers license
 * and country details and asks the agent to build a report. TransferErrorReport pulls the merged
 * report from the agent in segments into a ".partial" file and then moves it into a ".zip".
 * Completion, upload and abort handlers record their outcomes in the shared Session singleton,
 * which callers poll. An abort flag in ErrorReportUiManager ties AbortErrorReportGeneration to the
 * transfer. The same part also builds the file-level-restore browser tree and opens an Exchange
 * stream on the agent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Base;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Common.Tracing;
using Lannoto.Constants;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Contracts.Interfaces;
using WelleRix.Contracts.Dto;
using ServiceTimeoutType = Lannoto.Contracts.Data.Services.ServiceTimeoutType;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
	{
		#region Public Methods

		#region Error Report

		/// <summary>
		/// Transfer the error report.
		/// </summary>
		/// <param name="async"></param>
		/// <returns></returns>
		private TransferCompletedSerializable TransferErrorReport(AsyncOperation async)
		{
			// Every failure path, including an exception, returns a failed
			// TransferCompletedSerializable with an empty path instead of throwing, so the
			// completion callback always gets a result to read.
			try
			{
				// The abort flag is checked before any folder or file work, so an abort set by
				// AbortErrorReportGeneration stops the transfer before a partial file is created.
				if (providerFactory.ErrorReportUiManager.IsAborted())
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Report Aborted - Cancelling UI Transfer.");
					return new TransferCompletedSerializable(false, string.Empty);
				}

				// Both folders are created when missing, because the FileStream below and the
				// later move need their parent directories to exist.
				if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.ErrorReportFolderSegment))
				{
					FolderOp.Create(providerFactory.ProfileFolderProvider.ErrorReportFolderSegment);
				}
				if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.ErrorReportFolderMerged))
				{
					FolderOp.Create(providerFactory.ProfileFolderProvider.ErrorReportFolderMerged);
				}

				// Both names come from the agent's report directory with any extension dropped.
				// For example, "C:\Reports\Report1" gives "Report1.partial" in the segment folder
				// and "Report1.zip" in the merged folder.
				var partPath = Path.Combine(providerFactory.ProfileFolderProvider.ErrorReportFolderSegment, Path.GetFileNameWithoutExtension(Session.Instance.AgentErrorReportDetails.Directory) + ".partial");
				var path = Path.Combine(providerFactory.ProfileFolderProvider.ErrorReportFolderMerged, Path.GetFileNameWithoutExtension(Session.Instance.AgentErrorReportDetails.Directory) + ".zip");

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Downloading Merged Report From Agent.");

				// Begin transfer here
				ReportSegmentTransport segmentTransport = null;

				// The partial file is opened in create mode, so bytes left by an earlier
				// interrupted transfer with the same report name are dropped and the new
				// segments start an empty file.
				using (var stream = new FileStream(partPath, FileMode.Create))
				{
					// The first segment is fetched before the loop. The lambda captures
					// segmentTransport and agentServiceReturn, so the values it assigns are
					// visible after OpenConnection returns.
					ServiceReturn agentServiceReturn = null;
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, agentService =>
					{
						segmentTransport = agentService.TransferErrorReportMergedSegment(Session.Instance.SessionToken, Session.Instance.AgentErrorReportDetails.Guid, out agentServiceReturn);
					});

					// segmentTransport is tested before agentServiceReturn, so a null segment ends
					// the loop without reading the return. A segment whose status is no longer
					// InProgress also ends the loop, and its bytes are not written by this loop.
					while (segmentTransport != null && agentServiceReturn.ReturnResult == ServiceReturnResult.Success && segmentTransport.Status == ReportStatus.InProgress)
					{
						// Segments are appended in the order they arrive, and the stream position
						// advances after each write, so the file holds them back to back.
						stream.Write(segmentTransport.Bytes, 0, segmentTransport.Bytes.Length);

						// get next segment
						proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, agentService =>
						{
							segmentTransport = agentService.TransferErrorReportMergedSegment(Session.Instance.SessionToken, Session.Instance.AgentErrorReportDetails.Guid, out agentServiceReturn);
						});
					}
				}

				// A null segment is treated as a failure, and this path returns without deleting
				// the partial file.
				if (segmentTransport == null)
				{
					return new TransferCompletedSerializable(false, string.Empty);
				}

				// Any final status other than Completed drops the partial file. This includes a
				// failed agent return while the status was still InProgress.
				if (segmentTransport.Status != ReportStatus.Completed)
				{
					// cleanup cache
					if (FileOp.Exists(partPath))
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Partial Report.");
						FileOp.SafeDelete(partPath);
					}

					return new TransferCompletedSerializable(false, string.Empty);
				}

				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Download Complete.");

				// A second abort check after the download means an abort raised during the
				// download keeps the report out of the merged folder and away from the UI manager.
				if (providerFactory.ErrorReportUiManager.IsAborted())
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Report Aborted - Cancelling UI Transfer.");
					return new TransferCompletedSerializable(false, string.Empty);
				}

				// cache completed
				FileOp.SafeMove(partPath, path, false);
				// The file is moved first, so the UI manager receives the final ".zip" path rather
				// than the partial one.
				providerFactory.ErrorReportUiManager.UpdateAgentReport(path);

				// This flag is cleared here only after a completed transfer. The failure returns
				// above leave it unchanged.
				Session.Instance.ErrorReportGenerationInProgress = false;

				// AutomaticallySubmitErrorReport was set from AndSubmit in
				// InitiateErrorReportGeneration. The response from UploadErrorReport is not
				// checked, so the transfer is still reported as successful even if the upload
				// start fails.
				if (Session.Instance.AutomaticallySubmitErrorReport)
				{
					UploadErrorReport(path);
				}

				return new TransferCompletedSerializable(true, path);
			}
			catch (Exception exception)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
				return new TransferCompletedSerializable(false, string.Empty);
			}
		}

        /// <summary>
        /// Transfer completed event
        /// </summary>
        /// <param name="e"></param>
        private void OnTransferCompleted(TransferCompletedEventArgs e)
        {
            // When nothing is subscribed, the null-conditional invoke does nothing.
            TransferCompletedHandler?.Invoke(this, e);
        }

		/// <summary>
		/// The transfer completed callback.
		/// </summary>
		/// <param name="ar"></param>
		private void TransferErrorReportCallback(IAsyncResult ar)
		{
			// Retrieve the delegate.
			var dlgt = (TransferErrorReportDelegate)ar.AsyncState;

			// Call EndInvoke to retrieve the result.
			var result = dlgt.EndInvoke(ar);

			// The outcome and path of the finished delegate call are copied into the event args,
			// so subscribers see the same values TransferErrorReport returned.
			OnTransferCompleted(new TransferCompletedEventArgs(result.Outcome, result.Path));
		}

		/// <summary>
		/// Event handler for error report transfer completed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ErrorReportTransferCompleted(object sender, TransferCompletedEventArgs e)
		{
			try
			{
				// Ready, result and path together let a poller tell a finished failed transfer
				// (Ready true, result false, empty path) from one that is still running (Ready
				// false).
				Session.Instance.LocalErrorReportReady = true;
				Session.Instance.LocalErrorReportResult = e.Outcome;
				Session.Instance.LocalErrorReportPath = e.Path;
			}
			catch (Exception exception)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to transfer error report.", exception);
			}
		}

		/// <summary>
		/// Event handler for error report uploads.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ErrorReportUploadProgress(object sender, UploadProgressEventArgs e)
		{
			try
			{
				// The message is formatted from the bytes uploaded, the total bytes and the
				// percentage. The percentage is stored again as the pair's key, so a poller gets a
				// number and text together.
				var message = string.Format(UiStrings.str_Error_Report_Upload_In_Progress,
					Utilities.FormatBytesReadable(e.BytesUploaded), Utilities.FormatBytesReadable(e.TotalBytes), e.ProgressPercentage);
					
				Session.Instance.ErrorReportUploadInProgress = true;
				Session.Instance.ErrorReportUploadProgress = new KeyValuePair<int, string>(e.ProgressPercentage, message);
			}
			catch (Exception exception)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to upload error report.", exception);
			}
		}

		/// <summary>
		/// Event handler for error report uploads.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ErrorReportUploadCompleted(object sender, UploadCompletedEventArgs e)
		{
			try
			{
				// Clearing InProgress and setting Ready with the outcome pairs with
				// UploadErrorReport, which resets Ready and Success before an upload starts.
				Session.Instance.ErrorReportUploadInProgress = false;
				Session.Instance.ErrorReportUploadReady = true;
				Session.Instance.ErrorReportUploadSuccess = e.Outcome;
			}
			catch (Exception exception)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to upload error report.", exception);
			}
		}

        /// <summary>
        /// Initiate error report generation.
        /// </summary>
        /// <returns></returns>
		public SimpleResponse InitiateErrorReportGeneration(ErrorReportRequestBrief errorReportRequestBrief)
		{
			// An exception anywhere in generation setup is logged and returned as the 352 failure
			// response.
			try
			{
				// reset settings
				providerFactory.ErrorReportUiManager.SetAborted(false);

				// reportResult starts as a new ServiceReturn, so the check after the second agent
				// call never reads a null reference.
				var reportResult = new ServiceReturn();

				// State from an earlier run is cleared first, so a poller does not pick up the
				// previous report's path as this run's.
				Session.Instance.LocalErrorReportReady = false;
				Session.Instance.LocalErrorReportPath = null;
				Session.Instance.AutomaticallySubmitErrorReport = errorReportRequestBrief.AndSubmit;

				var countryCode = string.Empty;
				var licenseKeys = string.Empty;
				var platform = string.Empty;
				var licenseIssue = false;
				// editionName starts as the name of Undefined. It is replaced only when the
				// license lookup finds an issue or an edition.
				var editionName = Enum.GetName(typeof(LicenseKeyEdition), LicenseKeyEdition.Undefined);
				// This long-running call first asks the agent to begin merged segment generation.
				// If that fails, the lambda returns early and skips the license lookup, leaving
				// licenseIssue false and licenseKeys empty. The main generation request below is
				// still sent.
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, agentService =>
				{
					var result = agentService.BeginErrorReportMergedSegmentGeneration(Session.Instance.SessionToken);
					if (result.ReturnResult != ServiceReturnResult.Success)
					{
						return;
					}

					// license details for support
					var areLicenseyKeysValid = false;
					// Only keys with status Deployed or Available are joined, separated by a comma
					// and a space. For example, two deployed keys K1 and K2 give "K1, K2".
					var keyRetrievalResult = agentService.GetLicenseKeys(Session.Instance.SessionToken, out var licenceKeysBriefCollection);
					if (keyRetrievalResult.ReturnResult == ServiceReturnResult.Success)
					{
						areLicenseyKeysValid = true;
						licenseKeys = string.Join(", ", licenceKeysBriefCollection
							.Where(l => l.Status == LicenseKeyStatus.Deployed || l.Status == LicenseKeyStatus.Available).Select(l => l.Key));
					}

					if (areLicenseyKeysValid)
					{
						// Only the flexi licensing status is used; the other out values are
						// discarded. If the call fails or the status is null, licenseIssue stays
						// false and the edition stays Undefined.
						var licenseInfoResult = agentService.GetLicenseKeyAndFlexiStatusAndInfo(Session.Instance.SessionToken, out _, out var flexiLicensingStatus, out _);
						if (licenseInfoResult.ReturnResult == ServiceReturnResult.Success && flexiLicensingStatus != null)
						{
							var polledLicenseDetail = flexiLicensingStatus.PolledLicenseDetail;
						
							if (polledLicenseDetail != null)
							{
								// A poll error marks a license issue, and the activation status
								// text is reported in place of an edition name.
								var errorState = polledLicenseDetail.PollErrorState;
							
								// Get license issue
								if (errorState != PollErrorState.NoError)
								{
									licenseIssue = true;
									editionName = flexiLicensingStatus.LicenseActivationStatus.ToString();
								}
								else // Get the edition of the license
								{
									// When the details list is empty, editionName keeps the
									// Undefined name.
									if (polledLicenseDetail.LicenseKeyDetails.Any())
									{
										var licenseKeyEditions = polledLicenseDetail.LicenseKeyDetails.Select(l => l.LicenseKeyEdition).ToList();
										var flexiVmbLicenseKeyEdition = flexiLicensingStatus.ActiveVmbLicenseExpiration?.LicenseKeyEdition;

										// The first key detail's edition is taken and turned into
										// its enum name. For example, details listing two editions
										// report the first one.
										var licenseKeyEdition = licenseKeyEditions.Any()
											? licenseKeyEditions.First()
											: flexiVmbLicenseKeyEdition ?? LicenseKeyEdition.Undefined;
										editionName = Enum.GetName(typeof(LicenseKeyEdition), licenseKeyEdition);
									}
								}
							}
							else
							{
								// A missing polled detail counts as a license issue.
								licenseIssue = true;
							}
						}
					}
					else
					{
						// Failing to retrieve the license keys counts as a license issue.
						licenseIssue = true;
					}
				}, timeout: ServiceTimeoutType.LongRunning);
				
				try
				{
					// The region comes from the current culture's LCID. RegionInfo throws for
					// cultures that have no region, such as neutral ones. That failure is only
					// logged, and countryCode stays empty.
					countryCode = new System.Globalization.RegionInfo(System.Globalization.CultureInfo.CurrentCulture.LCID).TwoLetterISORegionName;
				}
				catch (Exception exception)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
				}

				bool includeMsInfo = errorReportRequestBrief.IncludeMsInfo;
				try
				{
					// If the override file exists, system info is turned off whatever the request
					// asked for. If the existence check throws, the requested value is kept.
					if (FileOp.Exists(providerFactory.ProfileFolderProvider.OverrideErrorReport))
					{
						includeMsInfo = false;
					}
				}
				catch (Exception exception)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
				}

                // system include
                var reportSettings = new ReportSettings
				{
					Excludes = null,
					IncludeSystemInfo = includeMsInfo,
					IncludeTempAbs = errorReportRequestBrief.IncludeTempFolders,
					IncludeTempFlr = errorReportRequestBrief.IncludeTempFolders,
					IncludeTransferTemp = errorReportRequestBrief.IncludeTempFolders,
					IncludeTroubleshooterScripts = errorReportRequestBrief.IncludeTroubleshooterScripts,
					IncludeTemp = errorReportRequestBrief.IncludeTempFolders,
					PackageFileName = errorReportRequestBrief.Email.Trim()
				};

				// The settings above use the trimmed email as the package file name, so a null
				// Email throws and produces the 352 failure. These details are sent to the agent
				// and, on success, kept for later uploads.
				var reportUserDetails = new ReportUserDetails()
				{
					Description = errorReportRequestBrief.Description,
					Email = errorReportRequestBrief.Email,
					FullName = errorReportRequestBrief.Name,
					Phone = errorReportRequestBrief.Phone,
					Ticket = errorReportRequestBrief.TicketNumber,
					CountryCode = countryCode,
					Platform = platform,
					LicenseEdition = editionName,
					LicenseIssue = licenseIssue,
					LicenseKeys = licenseKeys,
					ProductVersion = Session.Instance.ProductVersion,
				};

				// This second agent call uses the default timeout, unlike the long-running one
				// above.
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, agentService =>
				{
					reportResult = agentService.BeginErrorReportGeneration(reportUserDetails, reportSettings, Session.Instance.SessionToken);
				});

				// The session is marked in progress only on success. AbortErrorReportGeneration
				// checks this flag before it contacts the agent.
				if (reportResult.ReturnResult == ServiceReturnResult.Success)
				{
					Session.Instance.ErrorReportUserDetails = reportUserDetails;
					Session.Instance.ErrorReportGenerationInProgress = true;
				}

				// A success response carries the JSON text "true"; anything other than Success
				// maps to the 352 failure.
				return reportResult.ReturnResult != ServiceReturnResult.Success
					? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_352", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_352"), null, null, null)
					: ResponseMapper.MapSuccess(JsonConvert.SerializeObject(true));
			}
			catch (Exception exception)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_352", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_352"), null, null, null);
			}
		}

        /// <summary>
        /// Upload error report
        /// </summary>
        /// <param name="pathToErrorReport"></param>
        /// <returns></returns>
        public SimpleResponse UploadErrorReport(string pathToErrorReport)
		{
			try
			{
				// Ready and Success are reset first, so a poller does not read an earlier upload's
				// result as this one's.
				Session.Instance.ErrorReportUploadReady = false;
				Session.Instance.ErrorReportUploadSuccess = false;

				// The report is sent with the user details stored by
				// InitiateErrorReportGeneration. A false return from the provider maps to the 353
				// failure.
				return providerFactory.ErrorReportProvider.UploadErrorReportAsync(Session.Instance.ErrorReportUserDetails, pathToErrorReport) ?
					ResponseMapper.MapSuccess(JsonConvert.SerializeObject(true))
					: ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_353", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_353"), null, null, null);
			}
			catch (Exception exception)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
				return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_353", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_353"), null, null, null);
			}
		}

		/// <summary>
		/// Abort error report upload
		/// </summary>
		/// <returns></returns>
		public SimpleResponse AbortErrorReportUpload()
		{
			try
			{
				// All upload and local-report state is reset before the provider is asked to
				// abort. The reset stands even if the provider call throws, and the method returns
				// success in every case.
				Session.Instance.ErrorReportUploadInProgress = false;
				Session.Instance.ErrorReportUploadProgress = new KeyValuePair<int, string>(0, string.Empty);
				Session.Instance.ErrorReportUploadReady = false;
				Session.Instance.ErrorReportUploadSuccess = false;
				Session.Instance.LocalErrorReportPath = null;
				Session.Instance.LocalErrorReportReady = false;
				Session.Instance.LocalErrorReportResult = false;

				providerFactory.ErrorReportProvider.AbortErrorReportUpload();
			}
			catch (Exception exception)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to abort error report upload.", exception);
			}

			return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(true));
		}

		/// <summary>
		/// Abort error report generation
		/// </summary>
		/// <returns></returns>
		public SimpleResponse AbortErrorReportGeneration()
		{
			// nothing further to do
			if (!Session.Instance.ErrorReportGenerationInProgress)
			{
				return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(true));
			}

			try
			{
				// The agent is told to abort first, and then the local flag is set so that a
				// running TransferErrorReport stops at its next abort check. If the agent call
				// throws, SetAborted is skipped.
				proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
				{
					serviceProxy.AbortErrorReport(Session.Instance.SessionToken);
				});

				providerFactory.ErrorReportUiManager.SetAborted(true);
			}
			catch (Exception exception)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to abort error report generation.", exception);
			}

			// The generation flag is cleared whether or not the abort calls succeeded.
			Session.Instance.ErrorReportGenerationInProgress = false;
			
			return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(true));
		}

        #endregion

        #region File Level Restore

        /// <summary>
        /// Get the FLR File Browser.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TreeviewNode> GetFlrBrowser(string virtualDiskId, string directoryPath)
        {
            // A path starting with three backslashes asks for the partition list. Any other path
            // is a folder inside a partition. Errors give an empty list.
            try
            {
                var treeviewNodeCollection = new List<TreeviewNode>();

                if (directoryPath.StartsWith(@"\\\"))
                {
                    // For example, "\\\0\1" loses its prefix to become "0\1", giving nodes
                    // "Partition 1" and "Partition 2" with paths "0" and "1", each followed by two
                    // backslashes. Empty and non-numeric sections are skipped.
                    var sections = directoryPath.Replace(@"\\\", "").Split('\\');
                    foreach (var section in sections)
                    {
                        if (!section.Trim().Equals(string.Empty))
                        {
                            if (int.TryParse(section, out var partitionNumber))
                            {
                                treeviewNodeCollection.Add(new TreeviewNode
                                {
                                    id = Guid.NewGuid().ToString(),
                                    type = "folder",
                                    icon = "fa fa-folder icon-lg",
                                    text = Path.GetFileName("Partition " + (partitionNumber + 1)),
                                    children = true,
                                    path = section + @"\\"
                                });
                            }
                        }
                    }
                }
                else
                {
                    var ok = true;
                    // A path made only of a number and backslashes that ends in a backslash, such
                    // as "2\", is a partition root. Partition 2 is opened before it is listed.
                    if (int.TryParse(directoryPath.Replace(@"\", ""), out var partitionNumber) && directoryPath.EndsWith(@"\"))
                    {
                        var result = FileLevelRestoreOpenPartition(
                            new PartitionBrief()
                                            {
                                                    PartitionNumber = partitionNumber,
                                                    VirtualDiskId = virtualDiskId
                                            });

                        // ExchangeDetected sets the notify flag. It is also not Success, so an
                        // empty list is returned for that partition.
                        if (result == FileLevelRestoreOpenPartitionResult.ExchangeDetected)
						{
							Session.Instance.ExchangeNotifyRefsFileSystem = true;
						}

						if (result != FileLevelRestoreOpenPartitionResult.Success)
						{
							ok = false;
						}
					}

                    if (!ok)
                    {
                        return treeviewNodeCollection;
                    }

                    var directoryTreeviewNodes = GetDirectoryList(virtualDiskId, directoryPath);

                    // An IList result is reused as it is, so a lazy sequence is not enumerated
                    // twice.
                    var list = directoryTreeviewNodes as IList<TreeviewNode> ?? directoryTreeviewNodes.ToList();
                    if (list.Count > 0)
                    {
                        treeviewNodeCollection.AddRange(list);
                        // Folders are sorted naturally on lowercased text, with null text treated
                        // as empty. For example, "Folder2" sorts before "Folder10".
                        treeviewNodeCollection.Sort((x, y) => new NaturalSort().Compare(x.text?.ToLower() ?? "", y.text?.ToLower() ?? ""));
                    }

                    // Files come from the JSON data of GetFileList's response. They are sorted
                    // naturally by lowercased name before filtering.
                    var res = GetFileList(virtualDiskId, directoryPath, -1, 0);
                    var browserResults = new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Deserialize<List<FileListItemBrief>>(res.Data);
                    browserResults.Sort((x, y) => new NaturalSort().Compare(x.Name?.ToLower() ?? "", y.Name?.ToLower() ?? ""));

					// Only names ending in ".edb", in any letter case, are added after the
					// folders. A name is appended directly when the directory ends in a backslash
					// and joined with Path.Combine otherwise.
					treeviewNodeCollection.AddRange(browserResults.Where(x => x.Name.ToLower().EndsWith(".edb")).Select(@file => new TreeviewNode
					{
                        id = Guid.NewGuid().ToString(),
                        type = "file",
                        icon = "fa fa-file icon-lg",
                        text = @file.Name,
                        children = false,
                        path = directoryPath.EndsWith(@"\") ? directoryPath + @file.Name : Path.Combine(directoryPath, @file.Name)
                    }));
                }

                return treeviewNodeCollection;
            }
            catch (Exception exception)
            {
                // The caller receives an empty list on error, the same as for an empty folder.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return new List<TreeviewNode>();
            }
        }

        #endregion

        #region Exchange

        /// <summary>
        /// Initialize Exchange Stream for get.
        /// </summary>
        /// <returns></returns>
        public SimpleResponse InitializeExchangeStream(ExchangeStreamBrief exchangeStreamBrief, BackupLocationBrief backupLocationBrief, string hostId, string virtualMachineSystemId, int versionFormat, string clusterId)
        {
            // These flags are set before the try, so they stay set even when initialization fails.
            Session.Instance.ExchangeInitialized = true;
            Session.Instance.ExchangeDisposing = false;

            try
            {
                var backupVersion = (BackupVersionFormat)versionFormat;
                var exchangeSessionToken = Guid.Empty;
                ServiceReturn initializeStreamResult = null;

                // Each new stream starts with an empty sub-node dictionary, replacing any earlier
                // one.
                Session.Instance.ExchangeSubNodes = new Dictionary<string, ExchangeTreeNode>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, agentService =>
                {
                    // versionFormat is cast to BackupVersionFormat and passed by ref. The Exchange
                    // session token comes back through the out parameter.
                    initializeStreamResult = agentService.ExchangeInitializeStream(Session.Instance.SessionToken, exchangeStreamBrief.BackupId, exchangeStreamBrief.BackupDatabaseId, exchangeStreamBrief.StorageLocationId, virtualMachineSystemId, ref backupVersion, out exchangeSessionToken);
                }, timeout: ServiceTimeoutType.LongRunning);

                // If initializeStreamResult is still null here, the null reference throws and the
                // catch reports it as failure 264. The session token is stored only on success.
                if (initializeStreamResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_263", initializeStreamResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
						MethodBase.GetCurrentMethod().Name, 
                        initializeStreamResult);
                }
                Session.Instance.ExchangeSessionToken = exchangeSessionToken;

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_264", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null, null, null);
            }
        }

        #endregion

		#endregion
    }
}
