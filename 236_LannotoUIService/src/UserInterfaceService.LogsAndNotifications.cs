/*
 * Serves license, log, notification, reset-job and retention requests from UI clients on one
 * shared service instance, which the ServiceBehavior attribute lets run calls concurrently. Many
 * methods first run Session.CheckSession. They then either read through local managers reached
 * from providerFactory, or forward the work to the agent with
 * CallMethodOnServiceProxy<IAgentService>, passing Session.Instance.SessionToken. In the agent
 * case the lambda stores the AgentServiceReturn and out values in local variables, and the method
 * reads them after the call returns and maps them into Brief DTOs or an ActionReturn. Several
 * methods catch exceptions and return null, false, text or a fallback object instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.InstantDr;
using Lannoto.Contracts.Data.Encryption;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Ftp;
using Lannoto.Contracts.Data.Hosts;
using Lannoto.Contracts.Data.System;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.RemoteStorage;
using Lannoto.Base.FileSystem;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Interface.Enums;
using Lannoto.UI.Service.Inteface.Dto;
using Lannoto.UI.Service.Interface.Dto.Retentions;
using Lannoto.UI.Service.Interface.Dto.VirtualDisk;
using Lannoto.Base.Serialization;
using Lannoto.Contracts.Data.Backup;
using Lannoto.Contracts.Data.Maintenance;
using System.Reflection;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Backup.Agent.Proxy;
using Lannoto.Base.Interface;
using Lannoto.Contracts.Data.BackUp;
using Lannoto.Contracts.Data.Encoding;
using Lannoto.Contracts.DataComparers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.UI.Service.Helpers;
using Lannoto.Contracts.Data.InstantDr;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.VirtualDiskCache;
using Lannoto.UI.Service.Cache;
using Lannoto.Contracts.Data.General;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Notification;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Data.Report;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Interface.Enums.Licensing;
using Lannoto.UI.Service.Mappers;
using Lannoto.Base.Interface.Network;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.UI.Service.Logging;
using Lannoto.UI.Service.Interface.Dto.Retentions.Container;
using Lannoto.UI.Service.Interface.Dto.Retentions.Container.Security;
using Lannoto.UI.Service.Interface.Dto.Retentions.Container.Rolling;
using Lannoto.UI.Service.Interface.Dto.Retentions.Container.Mirrored;
using Lannoto.UI.Service.Inteface.Dto.Retentions;
using Lannoto.UI.Service.Helpers.Certificate;
using Lannoto.UI.Service.Helpers.Dto.Ftp;
using Lannoto.UI.Service.Helpers.Dto.Retentions;
using Lannoto.UI.Service.Helpers.RemoteStorage;
using Lannoto.UI.Service.Helpers.Retention;
using Lannoto.UI.Service.Mappers.Encryption;
using Lannoto.UI.Service.Validators.Dto;
using Constants = Lannoto.Contracts.Data.Constants;


namespace Lannoto.UI.Service
{
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = 656360)]
    public partial class UserInterfaceService : Interface.IUserInterfaceService
    { 
        /// <summary>
        /// Gets license details for at most maximumHosts hosts, but takes VM totals and the
        /// too-many-VMs check over the full host sequence. Warnings then pick one WarningState and
        /// SystemMessage in priority order: expired, below ten days, below thirty days, no hosts,
        /// valid. For example, with 8 hosts and maximumHosts 5, license details cover the first 5
        /// while the host and VM sums cover all 8.
        /// </summary>
        public LicenseOverviewBrief GetLicenseOverview(int maximumHosts)
        {
            // Stays null if anything inside the try throws, and the return statement then swaps in
            // a fallback object.
            LicenseOverviewBrief licenseOverview = null;

            // This base class has to do the provider weirdness for us (since it is already used by the agent too)
            LicenseBase licenseManager = providerFactory.AgentProviderFactory.LicenseManager;

            try
            {
                // Do it this crazy way to maintain the same optomized Hosts Enumerable (avoid multiple enumerations)
                // but limit the number of hosts returned by the GetHostsWithDetailedVMs method per the API description
                IEnumerable<Host> hosts = GetHosts(true);
                // Take with zero or a negative maximumHosts yields an empty list, so no license
                // details are requested.
                List<Host> limitedHosts = hosts.Take(maximumHosts).ToList();

                // Gets the full sequence, not limitedHosts. Its Hosts and Vms values go to the
                // mapper as the overall totals.
                var hostVmSum = GetHostVmSum(hosts);

                // The method has to stay the same for compatability reasons but we can do the VM sum before we get to it (linq is lazy so it works)
                bool hasTooManyVms = HasTooManyVms(hosts);

                // Filled by the license manager call below and handed to the mapper as an int.
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason;
                LicenseDetails[] licenseDetails = licenseManager.GetLicenseDetailsForAllHosts(limitedHosts, out cannotUseLicenseKeyReason);

                var licenseOverviewBriefMapper = new LicenseOverviewBriefMapper(providerFactory);
                licenseOverview = licenseOverviewBriefMapper.MapLicenseOverviewBrief(providerFactory.ProductBrandManager.ProductId, licenseDetails,
                    (int)cannotUseLicenseKeyReason, hasTooManyVms, hostVmSum.Hosts, hostVmSum.Vms);


                // Each count is per license, not per warning. A license with two warnings of the
                // same type counts once, and a license with several warning types adds to several
                // counts.
                int belowThirtyDaysCount = licenseDetails.Count(x => x.Warnings.Any(y => y.WarningType == BasicWarningType.BelowThirtyDaysRemaining));
                int belowTenDaysCount = licenseDetails.Count(x => x.Warnings.Any(y => y.WarningType == BasicWarningType.BelowTenDaysRemaining));
                int expiredCount = licenseDetails.Count(x => x.Warnings.Any(y => y.WarningType == BasicWarningType.Expired));

                // Expired licenses win over every other state. The {5} slot gets 30 -
                // belowThirtyDaysCount, so 4 licenses below thirty days give 26.
                if (expiredCount > 0)
                {
                    licenseOverview.WarningState = (int)LicenseWarningState.Expired;
                    licenseOverview.SystemMessage = string.Format("{0}{1} ({2}Expired{1} ({3}), {5} remaining in last chance mode)", Constants.Font_Colour_Red, expiredCount > 1 ? UiStrings.str_Licenses_ : UiStrings.str_License_, Constants.Font_Tag_End, expiredCount, 10 - belowTenDaysCount, 30 - belowThirtyDaysCount);
                }
                else if (belowTenDaysCount > 0)
                {
                    // Reached only when no license has the Expired warning. {4} is the literal 10,
                    // {3} is the count, and {5} is 30 minus the below-thirty count.
                    licenseOverview.WarningState = (int)LicenseWarningState.BelowTenDays;
                    licenseOverview.SystemMessage = string.Format("{0}{1} ({2}Below {4}{3}){3}Days ({3}), {5} remaining in last chance mode)", Constants.Font_Colour_Red, belowTenDaysCount > 1 ? UiStrings.str_Licenses_ : UiStrings.str_License_, Constants.Font_Tag_End, belowTenDaysCount, 10, 30 - belowThirtyDaysCount);
                }
                else if (belowThirtyDaysCount > 0)
                {
                    // Reached only when no license is expired or below ten days; {4} here is the
                    // literal 30.
                    licenseOverview.WarningState = (int)LicenseWarningState.Below_Thirty_Days;
                    licenseOverview.SystemMessage = string.Format("{0}{1} ({2}Below {4}{3}){3}Days ({3}))", Constants.Font_Colour_Red, belowThirtyDaysCount > 1 ? UiStrings.str_Licenses_ : UiStrings.str_License_, Constants.Font_Tag_End, belowThirtyDaysCount, 30);
                }
                else if (licenseOverview.TotalHostCount == 0)
                {
                    // Reached only when no license carries any of the three warning types.
                    // TotalHostCount was set by the mapper from the host sums.
                    licenseOverview.WarningState = (int)LicenseWarningState.NoHostsAdded;
                    licenseOverview.NoHostMessage = "No hosts";
                    licenseOverview.SystemMessage = string.Format("{0}No Hosts Added - Please select Manage Hosts{1}", Constants.Font_Colour_DarkYellow, Constants.Font_Tag_End);
                }
                else
                {
                    licenseOverview.WarningState = (int)LicenseWarningState.Valid;
                    licenseOverview.SystemMessage = string.Format("All license valid");
                }
            }
            catch (Exception ex)
            {
                // Must catch because WCF services that fail to initialize make the server stop working
                logProvider.Trace("GetLicenseOverview", ex);
            }

            // Used only when an exception left licenseOverview null. A TotalHostCount of -1 tells
            // this case apart from a real count of zero.
            return licenseOverview ?? new LicenseOverviewBrief
            {
                SystemMessage = "of host limit used by unlicensed hosts!",
                HostCount = 0,
                TotalHostCount = -1
            };
        }
        /// <summary>
        /// Returns the same HostBrief instance after changing it. On agent success, LicenseOverview
        /// is replaced by a freshly mapped one. On any other result, the existing overview is kept
        /// or created, and only its SystemMessage is set to a timeout text or the agent's detailed
        /// text.
        /// </summary>
        public HostBrief GetLicenseDetailsForAHost(HostBrief hostBrief)
        {
            LicenseDetails licenseDetails = null;
            CannotUseLicenseKeyReason cannotUseLicenseKeyReason = default(CannotUseLicenseKeyReason);
            AgentServiceReturn result = null;
            // The lambda writes result, licenseDetails and the reason into locals, and the code
            // reads them once this call returns.
            CallMethodOnServiceProxy<IAgentService>(
                serviceProxy =>
                {
                    Host host = HostMapper.MapHost(hostBrief);
                    result = serviceProxy.GetLicenseDetailsForHost(Session.Instance.SessionToken, host,
                        true, out licenseDetails, out cannotUseLicenseKeyReason);
                });

            if (result.ReturnResult == AgentServiceReturnResult.Success)
            {
                // Uses the shorter mapper overload, which gets no too-many-VMs flag or host and VM
                // sums.
                hostBrief.LicenseOverview = new LicenseOverviewBriefMapper(providerFactory).MapLicenseOverviewBrief(providerFactory.AgentProviderFactory.ProductBrandManager.ProductId, licenseDetails ,(int)cannotUseLicenseKeyReason);
            }
            else
            {
                // The null-coalescing keeps any overview the caller sent, so earlier fields
                // survive and only the message changes.
                hostBrief.LicenseOverview = hostBrief.LicenseOverview ?? new LicenseOverviewBrief();
                hostBrief.LicenseOverview.SystemMessage = result.ReturnResult == AgentServiceReturnResult.Timeout ? UiStrings.str_Error_Timeout : result.StringDetailed;
            }
            return hostBrief;
        }

        /// <summary>
        /// True when the reset license summary for this host has at least one detail entry.
        /// </summary>
        public bool HasReset()
        {
            // Sits outside the try, so a session failure still reaches the caller instead of
            // becoming false.
            Session.CheckSession();

            // Any exception while building the summary is swallowed, and the method falls through
            // to return false.
            try
            {
                return Helpers.Common.GetResetLicenseDetailsForThisHost(providerFactory).GetSummary().Details.Any();
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Pages both log sources with the same startRow and count, merges them, sorts by Id
        /// descending and keeps the top count. For example, with count 50 up to 100 entries are
        /// merged and 50 are returned. When filterHostIdValue equals the all-hosts constant, null
        /// is passed so no host filter applies. Otherwise the session's selected host names are
        /// used, not the id itself.
        /// </summary>
        public LogsBrief GetLogRecords(int startRow, int count, int filterDateValue, DateTime logDateDtFilter, int filterImportanceValue, string filterSourceValue, int filterHostIdValue)
        {
            Session.CheckSession();

            LogsBrief logsBrief = null;
            // Both lookups run outside the try, so failures here propagate to the caller.
            List<string> selectedHosts = GetSelectedHostNames();
            IEnumerable<Host> hostRepository = GetHosts();

            try
            {
                // Reuses the list when GetHosts already returned one; otherwise the sequence is
                // materialised once and shared by both log sources.
                var hosts = hostRepository as List<Host> ?? hostRepository.ToList();
                // If a later step throws, the catch leaves logsBrief holding only these regular
                // logs, not merged with the BI logs.
                logsBrief = GetLogsManagement().GetLogsBrief(startRow, count, filterDateValue, logDateDtFilter, filterImportanceValue, filterSourceValue, (Constants.Hosts_Dropdown_Filter_All == filterHostIdValue ? null : selectedHosts), hosts);

                //add UI BI Logs
                var logDetails = BiReportLogging.GetLogDetailsFromAgent(SharedStrings.BiLoggingFilePath);
                // BI entries come from a file read through the agent helper and are filtered with
                // the same arguments as the regular logs.
                var biLogsBrief = UiBiReportLogging.GetLogsBrief(hosts, logDetails, startRow, count, filterDateValue, logDateDtFilter, filterImportanceValue, filterSourceValue, Constants.Hosts_Dropdown_Filter_All == filterHostIdValue ? null : selectedHosts);

                //Join BI logs with Normal logs
                logsBrief.Logs = logsBrief.Logs.Concat(biLogsBrief.Logs).OrderByDescending(o => o.Id).Take(count).ToList();
                // Counts entries with Importance 1 only within the merged page that is returned.
                logsBrief.Import = logsBrief.Logs.Count(c => c.Importance == 1);
            }
            catch (Exception exc)
            {
                logProvider.Trace("UserInterfaceService", exc);
            }

            return logsBrief;
        }

        /// <summary>
        /// Same merge as GetLogRecords, but with no paging: every important entry from both sources
        /// is kept, sorted by Id descending. On an exception the result is null, or the unmerged
        /// regular logs if the failure came after they were loaded.
        /// </summary>
        public LogsBrief GetImportantLogRecords(string filterSource, int filterHostIdValue)
        {
            Session.CheckSession();

            LogsBrief logsBrief = null;
            IEnumerable<Host> hostRepository = GetHosts();
            List<string> selectedHosts = GetSelectedHostNames();
            try
            {
                // Materialises the hosts once so both log sources see the same list.
                var hosts = hostRepository as List<Host> ?? hostRepository.ToList();
                logsBrief = GetLogsManagement().GetImportantLogs(filterSource, Constants.Hosts_Dropdown_Filter_All == filterHostIdValue ? null : selectedHosts, hosts);

                //add UI BI Logs
                var logDetails = BiReportLogging.GetLogDetailsFromAgent(SharedStrings.BiLoggingFilePath);
                var biLogsBrief = UiBiReportLogging.GetImportantLogs(hosts, logDetails, filterSource, Constants.Hosts_Dropdown_Filter_All == filterHostIdValue ? null : selectedHosts);
                
                 //Join BI logs with Normal logs
                 logsBrief.Logs = logsBrief.Logs.Concat(biLogsBrief.Logs).OrderByDescending(o => o.Id).ToList();
                 // Recomputed after the merge so the BI entries are counted as well.
                 logsBrief.Import = logsBrief.Logs.Count(c => c.Importance == 1);
            }
            catch (Exception exc)
            {
                logProvider.Trace("UserInterfaceService", exc);
            }

            return logsBrief;
        }

        /// <summary>
        /// Has no session check and never throws for lookup failures. Any exception is returned as
        /// its ToString text in place of the schedule string.
        /// </summary>
        public string GetScheduleForVm(VirtualMachineBrief virtualmachinebrief)
        {
            try
            {
                // Mapping the brief is only used to get the Id for the config lookup.
                var virtualmachine = Mappers.VirtualMachineMapper.Map(virtualmachinebrief);
                return GetConfigManagement().GetVirtualMachine(virtualmachine.Id).Brief;
            }
            catch (Exception exc)
            {
                return exc.ToString();
            }
        }

        /// <summary>
        /// Asks the results provider whether any job is currently in progress.
        /// </summary>
        public bool IsJobPending()
        {
            Session.CheckSession();
            return GetResultsProvider().IsInProgress();
        }

        /// <summary>
        /// Reads one notification setting by type from the agent and flattens it into a brief,
        /// echoing the requested type.
        /// </summary>
        public NotificationSettingsBrief GetEmailNotificationSettings(int notificationType)
        {
            Session.CheckSession();

            Lannoto.Contracts.Data.Config.NotificationSetting notificationSetting = null;
            AgentServiceReturn result = null;

            CallMethodOnServiceProxy<IAgentService>(
                serviceProxy => result = serviceProxy.ConfigGetNotificationSettings(
                    Session.Instance.SessionToken,
                    notificationType,
                    out notificationSetting));

            // On any non-success result, the brief is built from a default setting: enabled, no
            // Id, marked as changed by host. Every other field keeps its type default.
            if (result.ReturnResult != AgentServiceReturnResult.Success)
            {
                notificationSetting = new Contracts.Data.Config.NotificationSetting { Id = null, Enabled = true, ChangedByHost = true, Type = notificationType };
            }

            return new NotificationSettingsBrief
            {
                MinErroredVmCount = notificationSetting.MinErroredVmCount,
                NotifyForChangedVms = notificationSetting.NotifyForChangedVms,
                NotifyForErredVms = notificationSetting.NotifyForErredVms,
                NotifyForReset = notificationSetting.NotifyForReset,
                NotifyOnChangesInIgnoredVms = notificationSetting.NotifyOnChangesInIgnoredVms,
                NotifyOnConfigChanges = notificationSetting.NotifyOnConfigChanges,
                NotificationEnabled = notificationSetting.Enabled,
                Id = notificationSetting.Id,
                Type = notificationType
            };
        }

        /// <summary>
        /// Creates the email and event-log settings in one agent call. The new ids the agent
        /// returns are not passed back; the caller only gets the mapped result.
        /// </summary>
        public ActionReturn SetNotificationSettings(NotificationSettingsBrief emailNotificationSettingsBrief, NotificationSettingsBrief eventLogNotificationSettingsBrief)
        {
            Session.CheckSession();

            string emailNotificationSettingId = null;
            string eventLogNotificationSettingId = null;
            AgentServiceReturn result = null;

            CallMethodOnServiceProxy<IAgentService>(
                serviceProxy => result = serviceProxy.ConfigCreateNotificationSetting(
                    Session.Instance.SessionToken,
                    NotificationSettingMapper.MapNotificationSetting(emailNotificationSettingsBrief),
                    NotificationSettingMapper.MapNotificationSetting(eventLogNotificationSettingsBrief),
                    out emailNotificationSettingId,
                    out eventLogNotificationSettingId));

            return ActionReturnMapper.MapActionReturnError(result);
        }

        //Same as setnotificationsettings method, but for updates
        public ActionReturn UpdateNotificationSettings(NotificationSettingsBrief emailNotificationSettingsBrief, NotificationSettingsBrief eventLogNotificationSettingsBrief)
        {
            Session.CheckSession();

            // This out flag is not used in the return value; success or failure comes from result
            // only.
            var updatedNotificationSetting = false;
            AgentServiceReturn result = null;

            CallMethodOnServiceProxy<IAgentService>(
                serviceProxy => result = serviceProxy.ConfigUpdateNotificationSetting(
                    Session.Instance.SessionToken,
                    NotificationSettingMapper.MapNotificationSetting(emailNotificationSettingsBrief),
                    NotificationSettingMapper.MapNotificationSetting(eventLogNotificationSettingsBrief),
                    out updatedNotificationSetting));

            return ActionReturnMapper.MapActionReturnError(result);
        }

        /// <summary>
        /// Used to test emails through the SMTP server.
        /// </summary>
        public bool TestNotificationSettings(NotificationSettingsBrief notificationSettingsBrief)
        {
            Session.CheckSession();

            // The return value is the agent's out flag alone, so a failed or skipped call yields
            // false and the reason text is dropped.
            var success = false;
            AgentServiceReturn result = null;

            CallMethodOnServiceProxy<IAgentService>(
                serviceProxy =>
                {
                    string reason;

                    // The subject joins the product name and the test-email string. The body is a
                    // fixed test message, and false, 0 and an empty list fill the remaining
                    // SendEmail parameters in order.
                    result = serviceProxy.SendEmail(Session.Instance.SessionToken,
                        NotificationSettingMapper.MapNotificationSetting(notificationSettingsBrief),
                        string.Format("{0} {1}", providerFactory.ProductBrandManager.ProductName, UiStrings.str_Test_Email),
                        UiStrings.str_This_is_test_email, false, 0,
                        new List<string>(), out success, out reason);
                });

            return success;
        }

        /// <summary>
        /// Returns the agent's out flag, which stays false if the call does not set it.
        /// </summary>
        public bool ReloadNotificationSettings()
        {
            Session.CheckSession();

            bool success = false;
            AgentServiceReturn result = null;

            CallMethodOnServiceProxy<IAgentService>(serviceProxy => result = serviceProxy.ReloadNotificationSettings(Session.Instance.SessionToken, out success));

            return success;
        }

        /// <summary>
        /// Only the first element of resetParametersBriefs is used, and an empty list throws. Reset
        /// parameters are upserted first. Then a Reset job is created or looked up by Id, its
        /// options are updated, and job and parameters are sent together through AddJobGroup. The
        /// returned ActionReturn reflects only the AddJobGroup result, not the upsert.
        /// </summary>
        public ActionReturn SaveResetJobSettings(List<ResetParametersBrief> resetParametersBriefs, JobBrief jobInformation, bool skipReset)
        {
            Session.CheckSession();

            // Update ResetParams
            List<ResetParameters> resetParameterList = new List<ResetParameters> { ResetParametersMapper.Map(resetParametersBriefs[0]) };
            AgentServiceReturn configUpsertResult = null;

            // Runs before the job is resolved, so the parameters are upserted with whatever JobId
            // the mapper produced.
            CallMethodOnServiceProxy<IAgentService>(serviceProxy => configUpsertResult = serviceProxy.ConfigUpsertResetParameters(Session.Instance.SessionToken, resetParameterList, true));

            // Update job
            Contracts.Data.Jobs.Job jobToEdit;

            if (jobInformation.Id == null)
            {
                jobToEdit = CreateJob(Contracts.Data.Jobs.Job.JobTypes.Reset);

                // This assignment is made after the upsert call above. The JobGroup below maps its
                // own ResetParameters from the brief.
                resetParameterList[0].JobId = jobToEdit.Id;
            }
            else
            {
                // The Id must match and the job must be of Reset type. Any other job with that Id
                // is treated as not found.
                jobToEdit = GetJobs().FirstOrDefault(job => job.Id == jobInformation.Id && job.TypeOfJob == Contracts.Data.Jobs.Job.JobTypes.Reset);

                if (jobToEdit == null)
                {
                    // Returns before AddJobGroup, although the reset parameter upsert has already
                    // been sent.
                    return new ActionReturn { Success = false, Reason = UiStrings.str_Unable_to_find_associated_backup_job };
                }
            }

            // A null nullable flag compares false here, so it clears the option.
            jobToEdit.PreferApplicationConsistent = jobInformation.PreferApplicationConsistent == true;
            // Only the day keys are kept; the dictionary values are ignored.
            jobToEdit.DaysToRun = jobInformation.DaysToRun.Select(kvp => kvp.Key).ToList();
            
            var jobGroup = new Contracts.Data.Jobs.JobGroup
            {
                new JobWithResetParams
                {
                    Job = jobToEdit,
                    ResetParams = ResetParametersMapper.Map(resetParametersBriefs[0])
                }
            };

            bool oneOrMoreRequestsFailed = false;
            AgentServiceReturn addJobGroupResult = null;

            CallMethodOnServiceProxy<IAgentService>(
                serviceProxy => addJobGroupResult = serviceProxy.AddJobGroup(Session.Instance.SessionToken, jobGroup, out oneOrMoreRequestsFailed, false));

            return ActionReturnMapper.MapActionReturnError(addJobGroupResult);
        }

        /// <summary>
        /// Picks the Reset job whose Id matches parameterBrief.JobId. Failing that, it takes any
        /// Reset job and sets no_daystorun, and failing both it creates a new Reset job set to all
        /// seven days. It then makes sure DaysInJob.IsDay is filled before mapping the job to a
        /// brief.
        /// </summary>
        public JobBrief GetSelectedResetJob(ResetParametersBrief parameterBrief)
        {
            Session.CheckSession();

            DaysToRunDictionary daysToRun = null;
            var jobRepository = GetJobs();

            // Filters for the requested Id and Reset type. The fallback below drops the Id
            // condition.
            List<Contracts.Data.Jobs.Job> allJobs = jobRepository.Where(n => parameterBrief.JobId.Equals(n.Id) && n.TypeOfJob.Equals(Contracts.Data.Jobs.Job.JobTypes.Reset)).ToList();

            if (allJobs.Count == 0)
            {
                allJobs = jobRepository.Where(n => n.TypeOfJob.Equals(Contracts.Data.Jobs.Job.JobTypes.Reset)).ToList();
                no_daystorun = true;
            }

            Contracts.Data.Jobs.Job selectedJob = allJobs.FirstOrDefault();

            // Only a brand-new job gets the seven-day schedule here. Existing jobs keep theirs
            // unless it is empty.
            if (selectedJob == null) // Creating a new job.
            {
                selectedJob = CreateJob(Contracts.Data.Jobs.Job.JobTypes.Reset);
                selectedJob.DaysInJob = new DaysToRun();

                var days = new DaysToRun(JobDays.Sunday | JobDays.Monday | JobDays.Tuesday | JobDays.Wednesday | JobDays.Thursday | JobDays.Friday | JobDays.Saturday);
                selectedJob.DaysInJob = days;
                daysToRun = selectedJob.DaysInJob.IsDay;
            }

            // An existing job with a DaysInJob object supplies its own IsDay.
            if (daysToRun == null && selectedJob.DaysInJob != null)
            {
                daysToRun = selectedJob.DaysInJob.IsDay;
            }

            // Any job still without days, such as one whose DaysInJob is null, falls back to all
            // seven days.
            if (daysToRun == null)
            {
                selectedJob.DaysInJob = new DaysToRun();
                DaysToRun days = new DaysToRun(JobDays.Sunday | JobDays.Monday | JobDays.Tuesday | JobDays.Wednesday | JobDays.Thursday | JobDays.Friday | JobDays.Saturday);
               
                selectedJob.DaysInJob = days;
                
                daysToRun = selectedJob.DaysInJob.IsDay;

                selectedJob.DaysInJob = days;
            }
            else
            {
                // daysToRun came from this same DaysInJob, so this writes the existing value back.
                selectedJob.DaysInJob.IsDay = daysToRun;
            }

            // A null NextRunDate is shown as the not-scheduled string instead of a date.
            JobBrief jobToReturn = JobMapper.MapJob(selectedJob,
                selectedJob.NextRunDate != null ? selectedJob.NextRunDate.ToString() : UiStrings.str_Not_Scheduled);

            return jobToReturn;
        }

        /// <summary>
        /// Has no session check. Loads the VM by id from the config provider, maps it, and lets the
        /// write manager set or clear the primary flag for the given backup location.
        /// </summary>
        public bool UpdateBackupLocationPrimaryStatus(BackupLocationBrief backupLocationBrief, bool primary, string virtualMachineId)
        {
            return providerFactory.AgentProviderFactory.WriteManager.UpdateVmBackupLocationPrimaryStatus(
                        Mappers.VirtualMachineMapper.Map(GetConfigProvider().GetVirtualMachine(virtualMachineId)),
                        Mappers.BackupLocationMapper.MapBackupLocation(backupLocationBrief), primary);
        }

        /// <summary>
        /// Makes two agent calls. The first loads hosts and builds one RetentionParameters per
        /// brief that has a date or DeleteAll. The second runs PerformRetention on that list.
        /// Returns true only when the second call returns Success; freed space and per-item results
        /// are not passed back.
        /// </summary>
        public bool DeleteBackupsFromBackupLocation(List<VirtualMachineFreeSpaceBrief> virtualMachineFreeSpaceBriefs, bool onlyRollingBackups = true)
        {
            List<RetentionParameters> retentionParameters = new List<RetentionParameters>();

            CallMethodOnServiceProxy<IAgentService>(serviceProxy =>
            {
                IEnumerable<Contracts.Data.Config.Host> hostEnumrable;
                serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out hostEnumrable, true, false);
                // Reuses the list when the agent already returned one, so the per-brief lookups do
                // not enumerate the source again.
                IList<Contracts.Data.Config.Host> hostsList = hostEnumrable as IList<Contracts.Data.Config.Host> ?? hostEnumrable.ToList();

                foreach (VirtualMachineFreeSpaceBrief fsBrief in virtualMachineFreeSpaceBriefs)
                {
                    // Case-insensitive id match. It yields null when no host matches, which also
                    // leaves ClusterId null, and throws if two hosts share the id.
                    Host host = hostsList.SingleOrDefault(x => x.ID.Equals(fsBrief.HostId, StringComparison.OrdinalIgnoreCase));

                    DateTime dateSourceDeprecatedIn;
                    bool dateParsedFine = DateTime.TryParse(fsBrief.DeleteFrom, out dateSourceDeprecatedIn);

                    // DeleteAll counts only when the text does not parse as a date. A failed
                    // TryParse leaves the date at default(DateTime), so the check below then
                    // relies on this flag alone.
                    bool dateDeleteAllSet = (!dateParsedFine && string.Equals(fsBrief.DeleteFrom, "DeleteAll", StringComparison.OrdinalIgnoreCase));

                    // If all is false and there is no date than there is no job to run i.e. don't run it
                    if ((dateSourceDeprecatedIn != default(DateTime)) || dateDeleteAllSet)
                    {
                        // For a parsed date such as 10:00:00, the cutoff becomes 09:59:59, so
                        // backups stamped exactly 10:00:00 count as older and are deleted too.
                        if (!dateDeleteAllSet)
                        {
                            // Else delete backups older than the provided date or equal to the date.  So go down a second to ensure we delete equal ones also.
                            dateSourceDeprecatedIn = dateSourceDeprecatedIn.AddSeconds(-1);
                        }

                        var retParams = new RetentionParameters
                        {
                            VirtualMachine = Mappers.VirtualMachineMapper.Map(fsBrief.VirtualMachine),
                            Host = host,
                            ClusterId = host == null ? null : host.ClusterId,
                            BackupLocation = Mappers.BackupLocationMapper.MapBackupLocation(fsBrief.BackupLocation),
                            DeleteOlderThan = dateSourceDeprecatedIn,
                            IsPrimaryLocation = fsBrief.IsPrimary,
                            VmBackupFolderPath = fsBrief.SourcePath,
                            DeleteFolder = fsBrief.DeleteAll
                        };

                        // Now some logging
                        var handler = MethodBase.GetCurrentMethod().Name;
                        // Missing host, VM or backup location is only traced; the entry is still
                        // added to the retention list.
                        if (retParams.Host == null)
                        {
                            logProvider.Trace(handler, "Host is NULL for Virtual Machine with HostId: " + fsBrief.HostId);
                        }
                        if (retParams.VirtualMachine == null)
                        {
                            logProvider.Trace(handler, "Virtual Machine is NULL.");
                        }
                        if (retParams.BackupLocation == null)
                        {
                            logProvider.Trace(handler, "Backup Location is NULL.");
                        }
                        retentionParameters.Add(retParams);
                    }
                }
            });

            // Filled by the agent but not used in the return value.
            Dictionary<HostVmBackupLocationIdentifier, long> freedSpaces = null;
            AgentServiceReturn performRetentionResult = null;

            CallMethodOnServiceProxy<IAgentService>(serviceProxy =>
            {
                List<RetentionResults> resultsList;
                performRetentionResult = serviceProxy.PerformRetention(Session.Instance.SessionToken, retentionParameters, out resultsList, out freedSpaces);
            });

            // The null check covers the case where the second lambda never assigned a result.
            return performRetentionResult != null && performRetentionResult.ReturnResult == AgentServiceReturnResult.Success;
        }
    }
}
