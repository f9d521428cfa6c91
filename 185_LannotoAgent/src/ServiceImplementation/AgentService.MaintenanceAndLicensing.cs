/*
 * Implements the agent service's maintenance, job-queue, upgrade and licensing operations as one
 * part of the AgentService class. Most public operations first check the session token with
 * VerifySessionToken. They then delegate to JobManager, the job scheduler, the licensing provider
 * or a database unit of work. Each outcome is mapped to an AgentServiceReturn through
 * Mappers.Response.Map, with a distinct error code for each failure point. Public operations
 * report errors through the returned value instead of throwing. The private callback helper and
 * the schedule handler only log their failures. License changes are written in one unit of work
 * per call and committed together by SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Lannoto.Agent.Implementation;
using Lannoto.Agent.Interface;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Jobs;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Agent.Interface.Data;
using Lannoto.Base.ApplicationEvents;
using Lannoto.Base.Errors;
using Lannoto.Base.Extensions;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Health;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Report;
using Lannoto.Providers.Vss.Exceptions;
using Lannoto.Resources.Strings;
namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        /// <summary>
        /// Queues an install-completed notice for the management console, carrying the host id,
        /// virtual machine id and success flag. It never throws. A rejected enqueue (false) and any
        /// exception are both only traced, so the caller's own result does not depend on the
        /// notice.
        /// </summary>
        private void SendGuestAgentUiCallback(string hostId,string virtualMachineSystemId, bool success,Exception ex=null)
        {
            try{
         

                VssAgentInstallCompletedSerializable completedInstall = new VssAgentInstallCompletedSerializable(hostId, virtualMachineSystemId, success);
                if(ex!=null)
                {
                    // The error record is attached only when an exception was passed. A failure
                    // reported without an exception therefore carries success=false and no error
                    // details.
                    completedInstall.Error = ErrorMessageHandler.BuildFromException(DateTime.Now, ex, "");
                }

                bool fRet =  this.providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.VssAgentInstallCompletedSerializable,
                new List<VssAgentInstallCompletedSerializable> { completedInstall }));
                if(!fRet)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(
                this.GetType().ToString(),
                MethodBase.GetCurrentMethod().Name),
                "Failed to send guest agent install completed to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
                }
            }catch(Exception callbackEx)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(
               this.GetType().ToString(),
               MethodBase.GetCurrentMethod().Name),
               "Failed to send guest agent install completed to the Management Console",
               callbackEx);   
            }
            
        }

        #region IAgentService

        public AgentServiceReturn UpgradeAgent(string sessionToken, string version, string checksum, string thumbprint)
        {
            try
            {
                // upgradeLock serializes concurrent upgrade requests within this service, so two
                // calls cannot both pass the process check below and launch the tool twice.
                lock (upgradeLock)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Starting Upgrade Agent");

                    if (!VerifySessionToken(sessionToken))
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Session Invalid");
                        return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure, new Exception(ErrorCodes.ALTERR_STUB));
                    }

                    var currentBackupServerDir =
                        Base.IO.Paths.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    // don't start if the upgrade process is already running
                    var existingProcessInstances =
                        System.Diagnostics.Process.GetProcessesByName("Lannoto.Installers.Upgrade");
                    // A running upgrade process is treated as success, so a repeated request is
                    // not an error to the caller.
                    if (existingProcessInstances.Length > 0)
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Lannoto Installer Upgrade already running");
                        return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
                    }

                    var upgradeToolPath = Base.IO.Paths.Combine(currentBackupServerDir, "Lannoto.Installers.Upgrade.exe");
                    var upgradeToolInInstallerFolderPath = Base.IO.Paths.Combine(providerFactory.ProfileFolderProvider.InstallersFolder,
                        "Lannoto.Installers.Upgrade.exe");

                    // The tool is copied next to the installers and started from there, not from
                    // the service's own directory. If either the tool or the installers folder is
                    // missing, nothing is launched and Failure is returned.
                    if (Base.IO.FileOp.Exists(upgradeToolPath) && Base.IO.FolderOp.Exists(providerFactory.ProfileFolderProvider.InstallersFolder))
                    {
                        Base.IO.FileOp.SafeCopy(upgradeToolPath, upgradeToolInInstallerFolderPath, true);
                    }
                    else
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Upgrade tool or Installation Folder Not Found");
                        return Mappers.Response.Map(AgentServiceReturnResult.Failure, null);
                    }

                    // The version, checksum and thumbprint pass through QuoteArgument. The service
                    // directory is the last argument, wrapped in plain quotes. The "runas" verb
                    // asks the shell to start the tool elevated. The process is not awaited, so
                    // Success here only means the launch was started.
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = upgradeToolInInstallerFolderPath,
                        Arguments = $"{QuoteArgument(version)} {QuoteArgument(checksum)} {QuoteArgument(thumbprint)} \"{currentBackupServerDir}\"",
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                        Verb = "runas",
                        CreateNoWindow = true
                    };

                    // upgrade
                    System.Diagnostics.Process.Start(psi);
                    return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.Response.Map(AgentServiceReturnResult.Failure, new Exception(ErrorCodes.ALTERR_STUB, ex));
            }
        }

        /// <summary>
        /// Quotes one value so that standard Windows command-line parsing yields it back unchanged;
        /// null becomes an empty quoted argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
                return "\"\"";

            // Doubles any backslashes that precede a quote and escapes the quote itself. For
            // example, a"b becomes a\"b, and a\"b becomes a\\\"b.
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote that is
            // added next. For example, C:\dir\ becomes "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        #endregion

        #region IAgentMaintenance

        public AgentServiceReturn AddJobGroup(string sessionToken, JobGroup jobGroup,
            out bool oneOrMoreRequestsFailed, bool fastLane)
        {
            // Set before the try so the out value is defined even on a login failure or an
            // exception.
            oneOrMoreRequestsFailed = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure,
                        new Exception(ErrorCodes.ALTERR_AGENTSERVICE_325));

                JobManager.AddJobGroup(jobGroup, out oneOrMoreRequestsFailed, fastLane);
                return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(AgentServiceReturnResult.Failure,
                    new Exception(ErrorCodes.ALTERR_AGENTSERVICE_145, ex));
            }
        }

        public AgentServiceReturn GetActiveJobGroupList(string sessionToken,
            out IEnumerable<JobGroup> activeJobGroups)
        {
            activeJobGroups = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure,
                        new Exception(ErrorCodes.ALTERR_AGENTSERVICE_326));

                // ToList runs the query inside the try, so an error raised while enumerating
                // becomes a Failure result, and the caller receives a fixed snapshot.
                activeJobGroups = JobManager.GetActiveJobGroupList().ToList();
                return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(AgentServiceReturnResult.Failure,
                    new Exception(ErrorCodes.ALTERR_AGENTSERVICE_146, ex));
            }
        }

        public AgentServiceReturn GetPendingJobGroupList(string sessionToken,
            out IEnumerable<JobGroup> pendingJobGroups)
        {
            pendingJobGroups = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure,
                        new Exception(ErrorCodes.ALTERR_AGENTSERVICE_327));

                pendingJobGroups = JobManager.GetPendingJobGroupList().ToList();
                return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(AgentServiceReturnResult.Failure,
                    new Exception(ErrorCodes.ALTERR_AGENTSERVICE_147, ex));
            }
        }

        public AgentServiceReturn GetJobGroupList(string sessionToken,
            out IEnumerable<JobGroup> jobGroups)
        {
            jobGroups = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure,
                        new Exception(ErrorCodes.ALTERR_AGENTSERVICE_328));

                jobGroups = JobManager.GetJobGroupList();
                return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(AgentServiceReturnResult.Failure,
                    new Exception(ErrorCodes.ALTERR_AGENTSERVICE_148, ex));
            }
        }

        public AgentServiceReturn AbortJob(string sessionToken, string jobId)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure,
                        new Exception(ErrorCodes.ALTERR_AGENTSERVICE_329));
                // Only the ID is filled in, so the job to abort is identified to JobManager.Abort
                // by its ID alone.
                var job = new Job
                {
                    ID = jobId
                };
                JobManager.Abort(job);
                return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(AgentServiceReturnResult.Failure,
                    new Exception(ErrorCodes.ALTERR_AGENTSERVICE_149, ex));
            }
        }

        public AgentServiceReturn NextScheduledJob(string sessionToken, JobType jobType,
			string hostId, string virtualMachineDbId, out DateTime? nextScheduledJob)
        {
            // This operation always returns Failure wrapping NotSupportedException. It checks no
            // token, and the out value is simply the current local time.
            nextScheduledJob = DateTime.Now;
            return Mappers.Response.Map(AgentServiceReturnResult.Failure,
                new Exception(ErrorCodes.ALTERR_AGENTSERVICE_150, new NotSupportedException("NextScheduledJob")));
        }

        public AgentServiceReturn GetMissedScheduledJobs(string sessionToken,
            DateTime missedSince, out IEnumerable<Job> jobs)
        {
            jobs = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure,
                        new Exception(ErrorCodes.ALTERR_AGENTSERVICE_331));

                jobs = jobScheduler.GetMissedScheduledJobs(missedSince);
                return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(AgentServiceReturnResult.Failure,
                    new Exception(ErrorCodes.ALTERR_AGENTSERVICE_151, ex));
            }
        }

        #region Scheduler

        /// <summary>
        /// Handles a scheduler trigger by queuing the triggered jobs as one group and then
        /// reloading the scheduler's details from configuration. Because it runs as an event
        /// handler, exceptions are only logged.
        /// </summary>
        private void ScheduleTriggred(object sender, ScheduleTriggeredEventArgs e)
        {
            try
            {
                // The group ID is "SCH_" plus the local time to the second (yyyyMMddHHmmss). Two
                // triggers in the same second therefore produce the same ID.
                var group = new JobGroup
                {
                    ID = string.Format("SCH_{0}", DateTime.Now.ToString("yyyyMMddHHmmss")),
                    JobList = e.Jobs.ToList()
                };

                bool oneOrrMoreRequestfailed;
                JobManager.AddJobGroup(group, out oneOrrMoreRequestfailed);

				jobScheduler.ReloadDetailsFromConfig();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Exception occured while sending Schedule to Job Manager", ex);
            }
        }

        #endregion

        #endregion

		#region licensing
		// Generates a Local Trial Key, sets it for the host, and in effect, the host becomes Enabled with a Trial
		public AgentServiceReturn GenerateAndAssignTrialKey(string sessionToken, Host host, out LicenseDetails licenseDetails)
		{
			licenseDetails = null;

			try
			{
				if (!VerifySessionToken(sessionToken))
					return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_332));

                // A host that already links a license key is rejected. The exception is caught
                // below and reported as Failure with code 152.
                if (!string.IsNullOrEmpty(host.LicenseKeyId))
                {
                    throw new Exception(ErrorCodes.ALTERR_STUB_HostAlreadyHasALicenseKeyLinkCannotGenerateTrialKey);
                }

				this.providerFactory.LicensingProvider.GenerateTrialKey(out licenseDetails);
			    // The new license row and the host's link to it are saved by a single SaveChanges,
			    // so they are committed together.
			    using (var context = this.providerFactory.Config.DbContext)
			    using (var uow = context.CreateUnitOfWork(false))
			    {
			        uow.Licenses.Create(licenseDetails);
			        uow.Hosts.SetLicense(host.ID, licenseDetails.LicenseKey);

                    uow.SaveChanges();
			    }

				return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
			}
			catch (Exception ex)
			{
				return Mappers.Response.Map(AgentServiceReturnResult.Failure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_152, ex));
			}
		}

		public AgentServiceReturn GetLicenseKeys(string sessionToken, out List<LicenseDetails> licenseDetails)
		{
			// Starts as an empty list, so a login failure returns an empty list rather than null.
			licenseDetails = new List<LicenseDetails>();

			try
			{
				if (!VerifySessionToken(sessionToken))
					return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_333));

			    using (var context = this.providerFactory.Config.DbContext)
			    using (var uow = context.CreateUnitOfWork(true))
			    {
			        licenseDetails = uow.Licenses.Get().ToList();
			    }

				var result = new List<LicenseDetails>();

				// Trial keys are left out of the result entirely. Each other key is re-verified,
				// and the provider's output replaces the stored row. The failure reason is
				// discarded.
				foreach (var item in licenseDetails)
				{
					if (item.Edition != LicenseKeyEdition.Trial)
					{
						try
						{
							CannotUseLicenseKeyReason failureReason = CannotUseLicenseKeyReason.KeyCannotBeRead;

							LicenseDetails out1;

							// We pass the DeactivationDate as the Deactivation reason is no longer needed (and is now obsolete)
							this.providerFactory.LicensingProvider.VerifyLicenseKey(item.SignedLicenseKey, item.Deactivated, item.DeactivationDate, out out1, out failureReason);

							result.Add(out1);
						}
						catch (Exception)
						{
							// If verification throws, the stored row is returned as loaded, so one
							// unreadable key does not fail the whole listing.
							result.Add(item);
						}
					}
				}

				// If an exception escapes before this line, the out list still holds the
				// unfiltered stored rows, including trials.
				licenseDetails = result.ToList();

				return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
			}
			catch (Exception ex)
			{
				return Mappers.Response.Map(AgentServiceReturnResult.Failure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_153, ex));
			}
		}

		public AgentServiceReturn AddLicenseKey(string sessionToken, string signedLicenseKey, out CannotUseLicenseKeyReason failureReason)
		{
			failureReason = CannotUseLicenseKeyReason.KeyCannotBeRead;
			LicenseDetails details = null;

			try
			{
				if (!VerifySessionToken(sessionToken))
					return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_334));

				try
				{
					// A newly added key is verified as not deactivated, with no deactivation date.
					// Whatever failureReason the provider sets is returned to the caller, even on
					// failure.
					this.providerFactory.LicensingProvider.VerifyLicenseKey(signedLicenseKey,false,null, out details, out failureReason);
				}
				catch (Exception e)
				{
					return Mappers.Response.Map(AgentServiceReturnResult.Failure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_409, e));
				}

				// The signed license key is not valid
				if (details == null || !((details.Verified != null) && (bool)details.Verified))
				{
					return Mappers.Response.Map(AgentServiceReturnResult.Failure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_410));
				}

				// If we've reached here, the License key has been verified

			    using (var context = this.providerFactory.Config.DbContext)
			    using (var uow = context.CreateUnitOfWork(false))
			    {
			        // Upsert lets re-adding an already stored key update its row instead of
			        // failing.
			        uow.Licenses.Upsert(details);

			        uow.SaveChanges();
			    }

				return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
			}
			catch (Exception e)
			{
				return Mappers.Response.Map(AgentServiceReturnResult.Failure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_154, e));
			}
		}

		// Since we send the entire LicenseDetails, this deletion method can be used for trial keys and real keys
		public AgentServiceReturn RemoveTrialOrLicenseKey(string sessionToken, LicenseDetails licenseDetails)
		{
			try
			{
				if (!VerifySessionToken(sessionToken))
					return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_335));

			    using (var context = this.providerFactory.Config.DbContext)
			    using (var uow = context.CreateUnitOfWork(false))
			    {
			        // Only the license row, matched by LicenseKey, is deleted. No host records are
			        // changed in this method.
			        uow.Licenses.Delete(licenseDetails.LicenseKey);

			        uow.SaveChanges();
			    }
			    return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
			}
			catch (Exception ex)
			{
				return Mappers.Response.Map(AgentServiceReturnResult.Failure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_155, ex));
			}
		}

		/// <summary>
		/// Returns Licence details for a specific host. The host may have a License attached, or could be on a trial. 
		/// In the case of a trial, the license information could be missing and/or expired.
		/// </summary>
		public AgentServiceReturn GetLicenseDetailsForHost(string sessionToken, Host host, bool verifyKey, out LicenseDetails licenseDetails, out CannotUseLicenseKeyReason failureReason)
		{
			licenseDetails = null;
			// Stays KeyCannotBeRead unless verification runs. The reason is therefore meaningful
			// only when verifyKey is true.
			failureReason = CannotUseLicenseKeyReason.KeyCannotBeRead;

			try
			{
				if (!VerifySessionToken(sessionToken))
					return Mappers.Response.Map(AgentServiceReturnResult.LoginFailure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_336));

				// A missing host ID throws here and is reported as Failure with code 156.
				if (string.IsNullOrEmpty(host.ID))
					throw new Exception(ErrorCodes.ALTERR_STUB);

			    using (var context = this.providerFactory.Config.DbContext)
			    using (var uow = context.CreateUnitOfWork(true))
			    {
			        var storedHost = uow.Hosts.GetHostDetailsOnly(host.ID);

			        // An unknown host leaves licenseDetails null and still returns Success.
			        if (storedHost != null)
			        {
			            licenseDetails = uow.Licenses.Get(storedHost.LicenseKeyId);
                    }
                }


				// Trial licenses are returned as stored and never verified.
				if (licenseDetails != null && licenseDetails.Edition != LicenseKeyEdition.Trial)
				{
					if (verifyKey)
					{
						try
						{
                            LicenseDetails details;

							// We pass the DeactivationDate as the Deactivation reason is no longer needed (and is now obsolete)
							this.providerFactory.LicensingProvider.VerifyLicenseKey(licenseDetails.SignedLicenseKey, licenseDetails.Deactivated, licenseDetails.DeactivationDate, out details, out failureReason);

							// The verified details replace the stored row. If verification throws,
							// the stored row is kept, and failureReason keeps whatever value it
							// holds.
							licenseDetails = details;
						}
						catch (Exception)
						{
							//should not happen so pretending everything is ok
						}
					}
				}

				return Mappers.Response.Map(AgentServiceReturnResult.Success, null);
			}
			catch (Exception ex)
			{
				return Mappers.Response.Map(AgentServiceReturnResult.Failure, new Exception(ErrorCodes.ALTERR_AGENTSERVICE_156, ex));
			}
		}
		#endregion
	}
}
