/*
 * Exposes the UI service's general, notification, offsite-copy and connectivity operations by
 * forwarding each request to an agent service proxy through ServiceCallHelper, passing the token
 * held in Session.Instance. Most methods follow one pattern: a local gets a default value, a
 * delegate run by the helper overwrites it through an out parameter, and the local is returned
 * afterwards. SetMasterEncryptionKey chains several agent calls, each run only if the previous one
 * succeeded. ConnectToHost runs in two phases: it first reads host data, then checks for a
 * persistent session only when the reported agent machine name matches the requested one. Team
 * subscription data comes from TeamSession.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Interface.Data;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Constants = Lannoto.Constants.Constants;
using static Lannoto.Vmb.SharedContracts.Data.Constants;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using WelleRix.Contracts.Dto;
using Lannoto.Contracts.Data.Config;
using Lannoto.Resources.Strings;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity,
        IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary,
        IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore,
        IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion,
        IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore,
        IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings,
        IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink,
        IUserInterfaceLicensing, IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat, IUserInterfaceErrorReporting,
        IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        #region General

        /// <summary>
        /// Liveness probe that never contacts the agent, so it returns true whenever the service
        /// can answer at all.
        /// </summary>
        public bool? Ping()
        {
            return true;
        }

        /// <summary>
        /// Sets the key on the agent, then marks reset flags on stored backups so the agent knows
        /// which of them must be reset. Each step runs only if the step before it succeeded.
        /// Failures are written to the trace log with the method name, and nothing is returned to
        /// the caller.
        /// </summary>
        public void SetMasterEncryptionKey(SetMasterEncryptionKeyRequestBrief setMasterEncryptionKeyRequestBrief)
        {
            ServiceCallHelper.ExecuteWithServiceRequestHandling<IAgentConfiguration>(delegate (IAgentService serviceProxy)
            {
                // The success out value is not read; only ReturnResult decides whether the
                // follow-up flag work runs.
                ServiceReturn result = serviceProxy.ConfigSetMasterEncryptionKey(Session.Instance.SessionToken, setMasterEncryptionKeyRequestBrief.EncryptionKey,
                    SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(setMasterEncryptionKeyRequestBrief.SecurityChallengeCredentials),
                    setMasterEncryptionKeyRequestBrief.VerifySecurityChallenge, out bool success);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // An empty identifier list is passed as the filter; each returned summary is
                    // mapped to its backup settings below.
                    var summaryResult =
                            serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken,
                                new List<ClusterVmIdentifier>(), out IEnumerable<VirtualMachineSummary> virtualMachineSummary);
                    var vmsPendingReset = new List<BackupSettingsBrief>();

                    if (summaryResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        vmsPendingReset.AddRange(virtualMachineSummary.Select(VirtualMachineSummaryMapper.MapVmBackupSettings));
                    

                        // Reads the existing reset flags so they can be matched against the mapped
                        // virtual machine settings.
                        var getResetFlagResult = serviceProxy.ConfigGetResetFlags(Session.Instance.SessionToken, out IEnumerable<ResetFlag> flags);

                        if (getResetFlagResult.ReturnResult == ServiceReturnResult.Success)
                        {
                            var newFlags = new List<ResetFlag>();

                            //Add reset flags for pending virtualmachines
                            foreach (var brief in vmsPendingReset)
                            {
                                // Matches flags by cluster id and virtual machine system id,
                                // keeping only flags that have not been granted yet and that have
                                // a backup taken.
                                var flag = flags.Where(x => x.ClusterId == brief.ClusterId &&
                                                            x.VirtualMachineSystemId ==
                                                            brief.VirtualMachineSystemId &&
                                                            !x.ResetPermissionGranted && x.BackupTaken);

                                foreach (var resetFlag in flag)
                                {
                                    // Primary-location flags are left unchanged for a machine
                                    // without encryption. For example, a machine with
                                    // UseEncryption false that has an ungranted primary flag and
                                    // an ungranted secondary flag gets only the secondary flag
                                    // granted.
                                    if (resetFlag.IsPrimaryLocation && !brief.UseEncryption)
                                    {
                                        continue;
                                    }

                                    // Marks the flag both as granted and as required, and collects
                                    // it for the single upsert below.
                                    resetFlag.ResetPermissionGranted = true;
                                    resetFlag.ResetRequired = true;
                                    newFlags.Add(resetFlag);
                                }
                            }

                            // Runs once with every collected flag, even when newFlags is empty.
                            var setResetFlagResult = serviceProxy.ConfigUpsertResetFlags(Session.Instance.SessionToken, newFlags);

                            if (setResetFlagResult.ReturnResult != ServiceReturnResult.Success)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    setResetFlagResult.ReturnMessage);
                            }
                    
                        }
                        else
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                getResetFlagResult.ReturnMessage);
                        }
                    }
                    else
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    summaryResult.ReturnMessage);
                    }
                }
            });
        }

        /// <summary>
        /// Returns the agent's match result, or false if the delegate never assigns it.
        /// </summary>
        public bool TestMasterEncryptionKey(string key)
        {
            var isMatch = false;
            ServiceCallHelper.ExecuteWithServiceRequestHandling<IAgentConfiguration>(
                delegate (IAgentService serviceProxy)
                {
                    var result = serviceProxy.ConfigTestMasterEncryptionKey(Session.Instance.SessionToken, key, out isMatch);
                });

            return isMatch;
        }

        /// <summary>
        /// Validates the mapped challenge credentials on the agent, and returns false if the
        /// delegate does not assign the out value.
        /// </summary>
        public bool PreVerifySecurityChallenge(SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief)
        {
            var success = false;
            ServiceCallHelper.ExecuteWithServiceRequestHandling<IAgentConfiguration>(
                delegate (IAgentService serviceProxy)
                {
                    var result = serviceProxy.ConfigPreVerifySecurityChallengeCredentials(Session.Instance.SessionToken, SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(securityChallengeCredentialsBrief), out success);
                });

            return success;
        }

        #endregion

        #region Notifications

        /// <summary>
        /// Sends the email and event-log settings together in one agent call, after mapping each
        /// brief separately.
        /// </summary>
        public bool UpdateNotificationSetting(NotificationSettingsBrief emailNotificationSettingsBrief, NotificationSettingsBrief eventLogNotificationSettingsBrief)
        {
            var updatedNotificationSetting = false;

            ServiceCallHelper.ExecuteWithServiceRequestHandling<IAgentConfiguration>(delegate (IAgentService serviceProxy)
            {
                var result = serviceProxy.ConfigUpdateNotificationSetting(Session.Instance.SessionToken, NotificationSettingMapper.MapNotificationSetting(emailNotificationSettingsBrief), NotificationSettingMapper.MapNotificationSetting(eventLogNotificationSettingsBrief), out updatedNotificationSetting);
            });

            return updatedNotificationSetting;
        }

        public bool HasNotificationTargets(int notificationType)
        {
            // Starts with an empty target list, so the method returns false if the delegate does
            // not assign a setting.
            var notificationSetting = new NotificationSetting { Targets = new List<string>() };

            ServiceCallHelper.ExecuteWithServiceRequestHandling<IAgentConfiguration>(delegate (IAgentService serviceProxy)
            {
                var result = serviceProxy.ConfigGetNotificationSettings(Session.Instance.SessionToken, notificationType, out notificationSetting);
            });

            // A notification type counts as configured as soon as it has one target.
            return (notificationSetting.Targets.Count > 0);
        }

        public bool SendTestEmail(NotificationSettingsBrief notificationSettingsBrief)
        {
            var success = false;

            ServiceCallHelper.ExecuteWithServiceRequestHandling<IAgentNotifications>(delegate (IAgentService serviceProxy)
            {
                // The subject joins the branded product name with the localized test-email text,
                // and the body is the localized test message; the second out value is discarded.
                var result = serviceProxy.SendEmail(Session.Instance.SessionToken,
                    NotificationSettingMapper.MapNotificationSetting(notificationSettingsBrief),
                    $"{providerFactory.ProductBrandManager.ProductName} {UiStrings.str_Test_Email}", UiStrings.str_This_is_test_email, false,
                    0, new List<string>(), out success, out _);
            });

            return success;
        }

        /// <summary>
        /// Asks the notifications endpoint to reload its settings, and returns false unless the
        /// agent reports success through the out value.
        /// </summary>
        public bool ReloadNotificationSettings()
        {
            var success = false;

            ServiceCallHelper.ExecuteWithServiceRequestHandling<IAgentNotifications>(delegate (IAgentService serviceProxy)
            {
                var result = serviceProxy.ReloadNotificationSettings(Session.Instance.SessionToken, out success);
            });

            return success;
        }

        #endregion

        #region Off Site Copy

        public OffsiteCopySetting GetOffsiteCopySettings()
        {
            // A default instance is returned if the agent call never assigns the out value.
            var offsiteCopySetting = new OffsiteCopySetting();

            ServiceCallHelper.ExecuteWithServiceRequestHandling<IAgentConfiguration>(delegate (IAgentService serviceProxy)
            {
                var result = serviceProxy.ConfigGetOffsiteCopySettings(Session.Instance.SessionToken,  out offsiteCopySetting);
            });

            return offsiteCopySetting;
        }
        #endregion
        #region Connectivity
        /// <summary>
        /// Builds the connection result from values gathered inside helper delegates. Token,
        /// success status and version fields are set whatever those calls returned.
        /// </summary>
        public ConnectionResultBrief ConnectToHost(ConnectionBrief connectionBrief)
        {
            var connectionResult = new ConnectionResultBrief();
            var agentMachineName = string.Empty;
            var lannotoRmmAvailable = false;
            ServiceReturn<int> virtualMachineWithCdpCount = null;
            ServiceReturn<Lannoto.Contracts.Data.ProfileMigration.ProfileMigrationSupport> profileMigrationStatus = null;

            ServiceCallHelper.ExecuteAndUpdateUsingOutsideSession(connectionBrief, delegate (IAgentService serviceProxy)
            {
                serviceProxy.GetAgentMachineName(Session.Instance.SessionToken, out agentMachineName);
                // Set only after GetAgentMachineName returns inside the delegate, so it stays
                // false if the delegate stops before reaching this point.
                lannotoRmmAvailable = true;

                virtualMachineWithCdpCount = serviceProxy.GetVirtualMachineWithCdpCount(Session.Instance.SessionToken);

                //V8 to V9 migration
                try
                {
                    // Wrapped separately so that a failure here is only traced and leaves
                    // profileMigrationStatus null, without affecting the values gathered above.
                    profileMigrationStatus = serviceProxy.GetV8ProfileMigrationStatus();
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error occurred while detecting V8 profile folder", ex);
                }
            });

            // Compared without regard to case, so the persistent-session check runs only when the
            // host is the machine the caller asked for.
            if (agentMachineName.Equals(connectionBrief.AgentMachineName, StringComparison.OrdinalIgnoreCase))
            {
                ServiceCallHelper.ExecuteAndUpdateUsingOutsideSession(connectionBrief, delegate (IAgentService serviceProxy)
                {
                    var persistentSession = new AgentServiceSessionData();

                    var username = string.Empty;
                    // The plain username is used when no domain is given or the domain equals the
                    // local machine name. Otherwise it becomes user@domain; for example, user
                    // admin with domain CORP on machine HOST1 gives admin@CORP.
                    if (string.IsNullOrEmpty(connectionBrief.Domain) ||
                        connectionBrief.Domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        username = connectionBrief.Username;
                    }
                    else
                    {
                        username = $@"{connectionBrief.Username}@{connectionBrief.Domain}";
                    }
                    serviceProxy.CheckForPersistentSession(username, out persistentSession);

                });
            }

            connectionResult.Token = Session.Instance.SessionToken;
            connectionResult.ConnectivityResult = ConnectivityResult.Success;
            connectionResult.AgentMachineName = agentMachineName;
            connectionResult.FriendlyMachineName = ServiceHostHelper.GetFriendlyMachineName();
            connectionResult.HostVersion = ServiceHostHelper.GetCurrentSharedVersionNumber();
            connectionResult.LannotoRmmAvailable = lannotoRmmAvailable;

            // A null return, which occurs when the first delegate did not assign it, is treated
            // like success and yields 0 through the null-conditional fallback.
            if (virtualMachineWithCdpCount == null || virtualMachineWithCdpCount.ReturnResult == ServiceReturnResult.Success)
            {
                connectionResult.VirtualMachineWithCdpCount = virtualMachineWithCdpCount?.Value ?? 0;
            }
            else if (virtualMachineWithCdpCount.ReturnResult == ServiceReturnResult.InvalidVersion ||
                     virtualMachineWithCdpCount.ReturnResult == ServiceReturnResult.NotImplementedFeature)
            {
                // -1 marks an agent that does not support the CDP count, as distinct from a count
                // of zero.
                connectionResult.VirtualMachineWithCdpCount = -1;
            }
            else
            {
                // Any other failure is logged as a warning with a derived error code, and the
                // count falls back to 0.
                logProvider.Warn(MethodBase.GetCurrentMethod().Name,
                    new ErrorMessage(UiMessageFormatHelper.GetErrorMessageCode(virtualMachineWithCdpCount), virtualMachineWithCdpCount.ReturnMessage));
                connectionResult.VirtualMachineWithCdpCount = 0;
            }

            // Stays null when the migration check failed or was never reached; otherwise the
            // returned value is mapped.
            connectionResult.ProfileMigrationSupport = profileMigrationStatus == null ? null : ProfileMigrationSupportMapper.MapProfileMigrationSupport(profileMigrationStatus.Value);
            connectionResult.SupportedVirtualMachinesInClusters = TeamSession.Instance.Subscription.VirtualMachinesInClusters;

            return connectionResult;
        }

        public TeamComponentAccessCheckBrief CheckTeamAccessPermissions(ConnectionBrief connectionBrief)
        {
            // Built only from TeamSession state; the connection brief is not read.
            // SubscriptionActive is true only when the subscription status has a value and that
            // value is true.
            TeamComponentAccessCheckBrief teamComponentAccessCheckBrief = new TeamComponentAccessCheckBrief()
            {
                Component = TeamComponentType.Lannoto,
                HasAccess = TeamSession.Instance.HasComponentAccess(TeamComponentType.Lannoto),
                SubscriptionActive = TeamSession.Instance.Subscription.SubscriptionStatus.HasValue && TeamSession.Instance.Subscription.SubscriptionStatus.Value,
                NextSubscriptionCheckTime = TeamSession.Instance.Subscription.NextCheckTime,
                SupportedVirtualMachinesInClusters = TeamSession.Instance.Subscription.VirtualMachinesInClusters
            };

            return teamComponentAccessCheckBrief;
        }

        #endregion
    }
}
