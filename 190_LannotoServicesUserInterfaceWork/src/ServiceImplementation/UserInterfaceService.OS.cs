/*
 * Passes user-interface requests to the agent service for error notifications, notification and
 * offsite-copy settings, product start-up data, branding and user preferences. Each agent call
 * runs inside proxy.OpenConnection with details held on the Session.Instance singleton. The call's
 * ServiceReturn and out values are captured in locals and turned into a SimpleResponse, usually
 * with a Newtonsoft JSON payload. Agent failures map to a per-call ALTERR code, and exceptions are
 * traced and returned as GeneralError. Session state is shared: GetProductPrereq sets
 * Utilities.ProductName and may blank stored credentials, and GetErrorNotificationById caches an
 * error-query token for later calls.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Overrides;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ErrorNotificationMapper = Lannoto.Contracts.Mappers.Errors.ErrorNotificationMapper;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    /// <summary>
    /// this is the implementation of the service
    /// when this service is instantiated, a singleton is created
    /// the service bridges the ui and the agent backends
    /// added additional info as needed to calls coming from the ui
    /// all api should not be publicly exposed
    ///  if you are going to create a new sub interface, make sure to only define it here
    /// </summary>
    public partial class UserInterfaceService
        : IUserInterfaceService
        , IUserInterfaceProduct
        , IUserInterfaceConnectivity
        , IUserInterfaceJobHandling
        , IUserInterfaceDashboard
        , IUserInterfaceHosts
        , IUserInterfaceVirtualMachineSummary
        , IUserInterfaceReporting
        , IUserInterfaceNotifications
        , IUserInterfaceBackupScheduling
        , IUserInterfaceSandboxRestore
        , IUserInterfaceBackupLocationPools
        , IUserInterfaceBackupLocations
        , IUserInterfaceBackupRetention
        , IUserInterfaceDriveExclusion
        , IUserInterfaceFileExplorer // As part of HR20
        , IUserInterfaceMasterEncryptionKey
        , IUserInterfaceRestore
        , IUserInterfaceFileLevelRestore
        , IUserInterfaceInstantBoot
        , IUserInterfaceExchangeItemLevelRestore
        , IUserInterfaceNotificationSettings
        , IUserInterfaceOffsiteCopySettings
        , IUserInterfaceStartFromScratch
        , IUserInterfaceFreeSpaceWizard
        , IUserInterfaceRdfShrink
        , IUserInterfaceLicensing
        , IUserInterfaceCentralMonitoringConsole
        , IUserInterfaceLiveChat
        , IUserInterfaceErrorReporting
        , IUserInterfaceAdvancedSettings
        , IUserInterfaceCloudManagementConsole
        , IUserInterfaceDataVerification
        , IUserInterfaceMaintenance
        , IUserInterfaceReplication
        , IUserInterfaceProxySettings
        , IUserInterfaceProfileMigration
    {
        #region :: Error Notifications ::

        /// <summary>
        /// Gets the error notification by unique error identifier.
        /// </summary>
        /// <param name="errorId">The error identifier.</param>
        /// <returns></returns>
        public SimpleResponse GetErrorNotificationById(string errorId)
        {
            // Holds the outcome of the last token step run in the lambda, either starting a query
            // or checking one, and that outcome alone decides whether the whole method succeeds or
            // fails.
            ServiceReturn errorsResult;

            // Holds at most one mapped entry, because only one id is requested; it is serialized
            // as a JSON array on both the success and the failure path.
            List<ErrorNotificationBrief> errorNotifications;

            try
            {
                errorNotifications = new List<ErrorNotificationBrief>();
                // If errorsResult is still null when read after the connection call, the
                // NullReferenceException is caught below and reported under code 132.
                errorsResult = null;  //removes compiler warning unassigned variable

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // The query token lives on the session so that successive lookups reuse one
                    // agent-side error query; a new query is started only when no token is stored
                    // yet.
                    if (string.IsNullOrEmpty(Session.Instance.ErrorsQueryToken))
                    {
                        errorsResult = serviceProxy.BeginErrorMessageQuery(Session.Instance.SessionToken,
                            out var queryToken);
                        // The new token is stored before full messages are fetched, so the request
                        // below and later calls both use it.
                        Session.Instance.ErrorsQueryToken = queryToken;
                    }
                    else
                    {
                        // With a cached token the agent is first asked whether it is still valid;
                        // a stale token is replaced by a new query, and errorsResult then reflects
                        // that begin call rather than the validity check.
                        errorsResult = serviceProxy.IsErrorHistoryQueryTokenValid(Session.Instance.SessionToken,
                            Session.Instance.ErrorsQueryToken, out var isTokenValid);
                        if (!isTokenValid)
                        {
                            errorsResult = serviceProxy.BeginErrorMessageQuery(Session.Instance.SessionToken,
                                out var queryToken);
                            Session.Instance.ErrorsQueryToken = queryToken;
                        }
                    }

                    // Full messages are fetched only when the token step returned Ok; the request
                    // carries the single errorId, and the first returned message is mapped using
                    // the product name that GetProductPrereq stored.
                    if (errorsResult.ReturnResult == ServiceReturnResult.Ok)
                    {
                        serviceProxy.GetFullErrorMessages(Session.Instance.SessionToken,
                            Session.Instance.ErrorsQueryToken,
                            new List<string>() { errorId}, out List<Contracts.Data.Messages.ErrorMessage> fullErrors);
                        // An unknown id yields no messages, leaving the list empty, so the method
                        // still succeeds and returns an empty JSON array.
                        if (fullErrors != null && fullErrors.Any())
                        {
                            errorNotifications.Add(ErrorNotificationMapper.Map(fullErrors.First(), Utilities.ProductName));
                        }
                    }
                });

                // Success or failure depends only on the token step, not on whether a message was
                // found; on failure the serialized list still goes to MapFail with Info severity
                // and page-alert display.
                return
                    errorsResult.ReturnResult != ServiceReturnResult.Ok
                        ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_131", errorsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Info, Newtonsoft.Json.JsonConvert.SerializeObject(errorNotifications), logProvider, System.Reflection.MethodInfo.GetCurrentMethod().Name, errorsResult)
                        : ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(errorNotifications));
            }
            catch (Exception trc)
            {
                // Any exception from the connection or the mapping is traced and answered with
                // code 132 and no payload.
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_132", ServiceReturnResult.GeneralError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Info);
            }
        }

        #endregion :: END - Error Notifications ::

        #region :: BEGIN - Notification Settings ::

        /// <summary>
        /// Get existing notification setting
        /// </summary>
        /// <param name="notificationType">Notification Type - check enum</param>
        /// <returns></returns>
        public SimpleResponse GetNotificationSettings(int notificationType)
        {
            try
            {
                // Filled by the agent through the out parameter; it stays null when the agent has
                // no stored setting for the requested type.
                NotificationSetting notificationSetting = null;                
                ServiceReturn result = null;   //removes compiler warning unassigned variable
                
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // The int from the UI is cast directly to NotificationType, so the caller must
                    // send the enum's numeric value.
                    result = serviceProxy
                        .ConfigGetNotificationSetting((NotificationType)notificationType,
                            out notificationSetting);
                });

                // An agent failure returns code 268 before any default object is built.
                if (result.ReturnResult != ServiceReturnResult.Ok)
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_268", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, System.Reflection.MethodInfo.GetCurrentMethod().Name, result);

                // With no stored setting, a new object of the requested type is returned so the UI
                // still gets a setting; for EYES all four notify flags start true, while other
                // types keep NotificationSetting's own defaults.
                if (notificationSetting == null)
                {
                    notificationSetting = new NotificationSetting { NotificationType = (NotificationType)notificationType };
                    if (notificationSetting.NotificationType == NotificationType.EYES)
                    {
                        notificationSetting.NotifySuccess = true;
                        notificationSetting.NotifyFailure = true;
                        notificationSetting.NotifyWarnings = true;
                        notificationSetting.NotifyRestoreSuccess = true;
                    }
                }

                // The agent model is mapped back to the UI brief before serializing, so the JSON
                // has the brief's shape, not the agent's.
                return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(NotificationSettingMapper.Map(notificationSetting)));

            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                // Exceptions return code 269 with no display type or severity given.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_269", ServiceReturnResult.GeneralError);
            }
        }

        /// <summary>
        /// Create a new notification setting
        /// </summary>
        /// <param name="emailNotificationSettingsBrief">Notification - EMAIL SETTING OBJECT</param>
        /// <param name="eventLogNotificationSettingsBrief">Notification - EVENTLOG SETTING OBJECT</param>
        /// <returns></returns>
        public SimpleResponse CreateNotificationSettings(NotificationSettingsBrief emailNotificationSettingsBrief,
            NotificationSettingsBrief eventLogNotificationSettingsBrief)
        {
            try
            {
                // Both ids are filled by the agent's out parameters and are returned to the UI
                // together.
                string emailNotificationSettingId = null;
                string eventLogNotificationSettingId = null;
                ServiceReturn result = null;   //removes compiler warning unassigned variable

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // The email brief goes first and the event-log brief second in a single agent
                    // call, matching the order of the two returned ids.
                    result = serviceProxy.ConfigCreateNotificationSettings(
                        Mappers.NotificationSettingMapper.Map(emailNotificationSettingsBrief),
                        Mappers.NotificationSettingMapper.Map(eventLogNotificationSettingsBrief),
                        out emailNotificationSettingId,
                        out eventLogNotificationSettingId);
                });

                if (result.ReturnResult != ServiceReturnResult.Ok)
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_270", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, System.Reflection.MethodInfo.GetCurrentMethod().Name, result);

                // Newtonsoft writes a KeyValuePair as an object with a Key property holding the
                // email setting id and a Value property holding the event-log setting id.
                return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(new KeyValuePair<string, string>(emailNotificationSettingId, eventLogNotificationSettingId)));

            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_271", ServiceReturnResult.GeneralError);
            }
        }

        /// <summary>
        /// Update existing notification settings
        /// </summary>
        /// <param name="emailNotificationSettingsBrief">Notification - EMAIL SETTING OBJECT</param>
        /// <param name="eventLogNotificationSettingsBrief">Notification - EVENTLOG SETTING OBJECT</param>
        /// <returns></returns>
        public SimpleResponse UpdateNotificationSettings(NotificationSettingsBrief emailNotificationSettingsBrief,
            NotificationSettingsBrief eventLogNotificationSettingsBrief)
        {
            try
            {
                ServiceReturn result = null;   //removes compiler warning unassigned variable
                // The agent's report of whether the update was applied; it is returned to the UI
                // as text.
                bool updatedNotificationSetting = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    result = serviceProxy.ConfigUpdateNotificationSettings(
                        Mappers.NotificationSettingMapper.Map(emailNotificationSettingsBrief),
                        Mappers.NotificationSettingMapper.Map(eventLogNotificationSettingsBrief),
                        out updatedNotificationSetting);
                });

                if (result.ReturnResult != ServiceReturnResult.Ok)
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_272", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, System.Reflection.MethodInfo.GetCurrentMethod().Name, result);

                // bool.ToString yields True or False, so a call the agent accepted but did not
                // apply still returns success, carrying False.
                return ResponseMapper.MapSuccess(updatedNotificationSetting.ToString());

            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_273", ServiceReturnResult.GeneralError);
            }
        }

        /// <summary>
        /// Method to send a test email given the settings from a NotificationSettingsBrief Object
        /// </summary>
        /// <param name="notificationSettingsBrief"></param>
        /// <returns></returns>
        public SimpleResponse SendTestEmail(NotificationSettingsBrief notificationSettingsBrief)
        {
            try
            {
                ServiceReturn result = null;   //removes compiler warning unassigned variable
                bool success = false;

                // The agent sends the test mail within this call, and the connection uses the
                // Medium timeout type instead of the default.
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    result = serviceProxy.ConfigSendTestEmail(
                        Mappers.NotificationSettingMapper.Map(notificationSettingsBrief),
                        out success);
                }, timeoutType: ServiceTimeoutType.Medium);

                //Either fault or test email not sent.
                if (result.ReturnResult != ServiceReturnResult.Ok || !success)
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_274", result.ReturnResult == ServiceReturnResult.Ok ? ServiceReturnResult.GeneralError : result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, System.Reflection.MethodInfo.GetCurrentMethod().Name, result);

                // Reached only when the agent returned Ok and success is true; an Ok result with
                // success false was reported above as GeneralError under code 274, so that failure
                // never carries an Ok result.
                return ResponseMapper.MapSuccess(success.ToString());
            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_275", ServiceReturnResult.GeneralError);
            }
        }

        /// <summary>
        /// Method to reload the notification settings config and schedule from disk 
        /// </summary>
        /// <returns></returns>
        public SimpleResponse ReloadNotificationSettings()
        {
            try
            {
                // Set by the agent separately from the ServiceReturn, so a call can complete with
                // Ok and still report that the reload did not happen.
                bool success = false;
                ServiceReturn result = null;   //removes compiler warning unassigned variable

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // Asks the agent to reload its stored notification config and schedule.
                    result = serviceProxy.ConfigReloadNotificationSettings(out success);
                });

                // Success needs both an Ok result and a true success flag; any other combination
                // goes to code 276 with the agent's result passed as given.
                return
                    result.ReturnResult == ServiceReturnResult.Ok & success
                        ? ResponseMapper.MapSuccess(success.ToString())
                        : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_276", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, System.Reflection.MethodInfo.GetCurrentMethod().Name, result);
            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_277", ServiceReturnResult.GeneralError);
            }
        }

        #endregion :: END - Notification Settings  ::

        #region :: Offsite Copy Settings ::

        /// <summary>
        /// Get the offsite copy settings
        /// </summary>
        /// <returns></returns>
        public SimpleResponse GetOffsiteCopySettings()
        {
            try
            {
                // Stays null if the agent supplies no offsite copy setting.
                OffsiteCopySetting offsiteCopySetting = null;
                ServiceReturn result = null;   //removes compiler warning unassigned variable

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    result = serviceProxy.ConfigGetOffsiteCopy(out offsiteCopySetting);
                });

                // An Ok result with a null setting also counts as failure, so the UI gets a brief
                // only when one exists; the failure and exception paths share code 510.
                return result.ReturnResult == ServiceReturnResult.Ok && offsiteCopySetting != null
                    ? ResponseMapper.MapSuccess(
                        Newtonsoft.Json.JsonConvert.SerializeObject(
                            OffsiteCopySettingMapper.ToOffsiteCopySettingsBrief(offsiteCopySetting)))
                    : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_510", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, System.Reflection.MethodInfo.GetCurrentMethod().Name, result);
            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_510", ServiceReturnResult.GeneralError);
            }
        }

        /// <summary>
        /// Method to save the multiple offsite copy settings
        /// </summary>
        /// <param name="multipleOffsiteCopiesEnabled"></param> 
        /// <returns></returns>
        public SimpleResponse SetMultipleOffsiteCopiesEnabled(bool multipleOffsiteCopiesEnabled)
        {
            // The code is chosen before the try so the catch can use it too: enabling maps to 511
            // and disabling to 512.
            var errorCode = multipleOffsiteCopiesEnabled ? "ALTERR_USERINTERFACESERVICE_511" : "ALTERR_USERINTERFACESERVICE_512";
            try
            {
                ServiceReturn result = null;   //removes compiler warning unassigned variable

                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // Unlike the other config calls in this file, this one passes the session
                    // token to the agent.
                    result = serviceProxy.ConfigSetMultipleOffsiteCopiesEnabled(Session.Instance.SessionToken, multipleOffsiteCopiesEnabled);
                });


                // Success carries an empty payload; the UI learns only that the agent accepted the
                // change.
                return result.ReturnResult != ServiceReturnResult.Ok
                    ? ResponseMapper.MapFail(errorCode, result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, System.Reflection.MethodInfo.GetCurrentMethod().Name, result)
                    : ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                return ResponseMapper.MapFail(errorCode, ServiceReturnResult.GeneralError);
            }
        }

        #endregion :: END - Offsite Copy Settings ::

        #region :: BEGIN - Product ::

        /// <summary>
        /// Pre setup - calling before connnecting to the service
        /// Setup and return the information that must be set before connecting
        /// </summary>
        /// <returns></returns>
        public SimpleResponse GetProductPrereq(ConnectionBrief connectionBrief)
        {
            // Created outside the try so a partly filled brief can still be returned; this method
            // answers with success whatever fails inside, so callers must treat any field as
            // possibly default.
            var productPrereqBrief = new ProductPrereqBrief();
            try
            {
                //Product info
                productPrereqBrief.ProductBrandManager = ProductBrandManagerMapper.Map(this.providerFactory.ProductBrandManager);
                // Stores the brand's product name in a shared static, which
                // GetErrorNotificationById later passes to the error mapper.
                Utilities.ProductName = productPrereqBrief.ProductBrandManager.ProductName;

                //Provider factory info
                productPrereqBrief.PathToLogs = this.providerFactory.ProfileFolderProvider.LogFolderParent;

                //Session state
                productPrereqBrief.Language = Session.Instance.Language == null ? "en" : Session.Instance.Language.Code;

                // Get data from agent
                productPrereqBrief.EnableCmcMonitoring = false;
                // Defaults kept when the agent cannot be reached: an empty machine name and
                // lannotoRmmAvailable false.
                var agentMachineName = "";
                var lannotoRmmAvailable = false;
                ServiceReturn virtualMachineWithCdpCount = null;
                ServiceReturn profileMigrationStatus = null;

                // The agent queries have their own try, so a connection failure only drops the
                // agent-derived fields and the credential lookup below still runs.
                try
                {
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                    {
                        // Machine name and RMM availability come back as plain values, while the
                        // CDP count and profile migration return ServiceReturn objects that are
                        // checked after the connection.
                        agentMachineName = serviceProxy.SRVGetMachineName();
                        lannotoRmmAvailable = serviceProxy.SRVIsLannotoRmmAvailable(Session.Instance.SessionToken);
                        virtualMachineWithCdpCount = serviceProxy.GetVirtualMachineWithCdpCount(Session.Instance.SessionToken);

                        //profile migration
                        profileMigrationStatus = serviceProxy.MigrateProfile();
                    });
                }
                catch (Exception trc)
                {
                    logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                }

                // Each ServiceReturn stays null if the connection threw before it was assigned, so
                // both null and non-Ok leave the brief's field at its default.
                if (virtualMachineWithCdpCount != null && virtualMachineWithCdpCount.ReturnResult == ServiceReturnResult.Ok)
                    productPrereqBrief.NumberOfVmsWithCdp = virtualMachineWithCdpCount.ReturnData;

                if (profileMigrationStatus != null && profileMigrationStatus.ReturnResult == ServiceReturnResult.Ok)
                    productPrereqBrief.ProfileMigration = profileMigrationStatus.ReturnData;

                productPrereqBrief.AgentMachineName = agentMachineName;
                // Set on the already-mapped brand manager, so the RMM flag reflects the agent's
                // answer for this session.
                productPrereqBrief.ProductBrandManager.LannotoRmmAvailable = lannotoRmmAvailable;

                try
                {
                    // Receives the credentials the agent kept from an earlier remembered login, if
                    // any.
                    PersistentSession persistentSession = null;

                    //For IntegratedWindowsSecurity, clear the username and password
                    if (Session.Instance.Connection.UseIntegratedWindowsSecurity)
                    {
                        // For integrated Windows security the session's domain, user name and
                        // password are blanked before the persistent session is read.
                        Session.Instance.Connection.Domain = string.Empty;
                        Session.Instance.Connection.Username = string.Empty;
                        Session.Instance.Connection.Password = string.Empty;
                    }
                    try
                    {
                        // Uses a fresh AgentConnectionDetails instead of the session's details,
                        // and has its own try so a failure here only leaves the brief's connection
                        // unset.
                        this.proxy.OpenConnection(new AgentConnectionDetails(), (serviceProxy) =>
                        {
                            persistentSession = serviceProxy.GetPersistentSession();
                        });
                    }
                    catch (Exception trc)
                    {
                        logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                    }

                    // When saved credentials exist they are returned with RememberSettings true;
                    // otherwise the brief's Connection keeps its default.
                    if (persistentSession != null)
                    {
                        productPrereqBrief.Connection = new ConnectionBrief
                        {
                            Domain = persistentSession.Domain,
                            Username = persistentSession.Username,
                            Password = persistentSession.Password,
                            RememberSettings = true
                        };
                    }
                }
                catch (Exception trc)
                {
                    // Catches failures outside the inner connection, such as reading
                    // Session.Instance.Connection, and still lets the brief be returned.
                    logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                }
            }
            catch (Exception trc)
            {
                // The outer catch covers local setup such as the brand mapping and profile folder
                // lookup; the response below is still a success.
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
            }

            return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(productPrereqBrief));
        }

        #endregion :: END - Product ::

        #region :: BEGIN - Product Brand Manager ::

        /// <summary>
        /// Get the product brand manager for UI purposes
        /// </summary>
        /// <returns></returns>
        public SimpleResponse GetProductBrandManager()
        {
            try
            {
                // Maps the provider factory's brand manager on each call; it does not contact the
                // agent and does not update Utilities.ProductName.
                return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(ProductBrandManagerMapper.Map(this.providerFactory.ProductBrandManager)));
            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                // Any mapping or serialization exception returns code 001.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", ServiceReturnResult.GeneralError);
            }
        }

        #endregion :: END - Product Brand Manager ::

        #region :: BEGIN - UserPreferences ::

        /// <summary>
        /// Gets the user preferences for UI purposes
        /// </summary>
        /// <returns></returns>
        public SimpleResponse RetrieveUserPreferences()
        {
            try
            {
                // AllowCdpOnVmware is read through FileExists on the matching override entry on
                // every call, not from the agent.
                var userPreferencesBrief = new UserPreferencesBrief()
                {
                    AllowCdpOnVmware = this.overrideProvider.GetOverrides().AllowCdpOnVmware.FileExists()
                };

                return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(userPreferencesBrief));
            }
            catch (Exception trc)
            {
                logProvider.Trace(System.Reflection.MethodInfo.GetCurrentMethod().Name, trc);
                // Failures reading the overrides return code 460 without a payload.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_460", ServiceReturnResult.GeneralError);
            }
        }

        #endregion :: END - UserPreferences ::
    }
}
