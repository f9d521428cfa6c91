/*
 * Keeps the list of console instances in Helpers.Session.Instance.CmcInstances in step with its
 * protected file copy, and runs live checks against each instance's agent service. Add, remove and
 * update look for a matching entry with CmcEqualityComparer under cmcSessionLock, change the list,
 * then write the whole minified list through fileProtector to the profile folder's storage path.
 * If that write throws, the in-memory change is undone before the exception reaches the method's
 * outer catch. Refresh and host reset find the stored entry, build AgentConnectionDetails from the
 * incoming brief and call the agent through proxy.OpenConnection. Each public method catches every
 * exception, traces it and returns a failure SimpleResponse from ResponseMapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Security;
using System.Security.Authentication;
using System.ServiceModel.Security;

using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Services;
using Lannoto.Resources.Strings;
using Lannoto.Base.Security;
using Lannoto.Contracts.Data.Logging;
using Newtonsoft.Json;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using System.Diagnostics.CodeAnalysis;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Constants;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Adds a console instance only if no equal entry is stored, persists the list, and returns
        /// a JSON brief of the new instance. Any failure not already mapped, including a failed
        /// save, becomes code 331.
        /// </summary>
        public SimpleResponse AddAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                // Check for pre-existing record
                CmcInstanceBrief oldCmcInstanceBrief;

                // Every method here takes the one CMC session lock, so all reads and edits of
                // CmcInstances are serialized with one another.
                lock (cmcSessionLock)
                {
                    // SingleOrDefault throws if two stored entries match, so a duplicated list
                    // ends in the outer catch rather than a 329 reply.
                    oldCmcInstanceBrief = Helpers.Session.Instance.CmcInstances.SingleOrDefault(x => new Helpers.CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));
                }

                // Early rejection that skips the mapping work below. The lock has been released at
                // this point, so the check is repeated before the insert.
                if (oldCmcInstanceBrief != null)
                {
                    return Mappers.ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_329",
                        ServiceReturnResult.Failure);
                }

                var cmcInstance = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);
                CentralMonitoringConsoleMapper.Map(cmcInstance);
                // Sets the attempt time on the new entry; Refresh later sets the same field on its
                // own copy.
                cmcInstance.LastAttemptedConnect = DateTime.Now;
                // A null label is stored as empty, so the Label.Equals call in UpdateAhbInstance
                // does not meet a null label on entries added here.
                cmcInstance.Label = cmcInstance.Label ?? "";
                // The brief is built before the insert, and it is what the caller receives on
                // success.
                var cmcInstanceSummaryBrief = CentralMonitoringConsoleMapper.MapBrief(cmcInstance);

                // Lock here before we create a dupe too
                lock (cmcSessionLock)
                {
                    // Second check inside the same lock as the insert, so two adds of one instance
                    // that both passed the unlocked check cannot both be stored.
                    if (Helpers.Session.Instance.CmcInstances.Any(x => new Helpers.CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief)))
                    {
                        return Mappers.ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_329",
                            ServiceReturnResult.Failure);
                    }

                    // The entry is added before the save so the file receives the new list; the
                    // catch below removes it again if the save fails.
                    Helpers.Session.Instance.CmcInstances.Add(cmcInstance);
                    try
                    {
                        var minifiedCmcList = CentralMonitoringConsoleMapper.Minify(Helpers.Session.Instance.CmcInstances);

                        // The whole list is rewritten, not appended to, so the file always mirrors
                        // the in-memory list after a successful call.
                        this.fileProtector.SerializeAndProtect(
                            minifiedCmcList,
                            this.providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);
                    }
                    catch (Exception ex)
                    {
                        this.logProvider.Trace(
                            MethodBase.GetCurrentMethod().Name,
                            "Error Saving CP Instance List. Message: " + ex.Message);
                        Helpers.Session.Instance.CmcInstances.Remove(cmcInstance);
                        // Rethrown so the outer catch logs it again and returns failure code 331.
                        throw;
                    }
                }

                return Mappers.ResponseMapper.MapSuccess(JsonConvert.SerializeObject(cmcInstanceSummaryBrief));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_331", ServiceReturnResult.Failure);
            }
        }

        /// <summary>
        /// Removes the matching stored entry, persists the shorter list, and returns the removed
        /// entry as JSON. A missing entry gives code 332 and other failures give 333.
        /// </summary>
        public SimpleResponse RemoveAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                CmcInstanceBrief existingInstance;
                lock (cmcSessionLock)
                {
                    // Lookup, removal and save all happen in one lock block, so no other method
                    // can change the list between finding the entry and saving.
                    existingInstance = Helpers.Session.Instance.CmcInstances.SingleOrDefault(x => new Helpers.CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));
                    if (existingInstance == null)
                    {
                        return Mappers.ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_332",
                            ServiceReturnResult.Failure);
                    }

                    Helpers.Session.Instance.CmcInstances.Remove(existingInstance);
                    try
                    {
                        var minifiedCmcList = CentralMonitoringConsoleMapper.Minify(Helpers.Session.Instance.CmcInstances);
                        this.fileProtector.SerializeAndProtect(
                            minifiedCmcList,
                            this.providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);
                    }
                    catch (Exception ex)
                    {
                        this.logProvider.Trace(
                            MethodBase.GetCurrentMethod().Name,
                            "Error Saving CP Instance List. Message: " + ex.Message);
                        // Puts the removed entry back when the save fails, so memory matches the
                        // file that was last written.
                        Helpers.Session.Instance.CmcInstances.Add(existingInstance);
                        throw;
                    }
                }

                // Unlike add and update, the reply is the full stored entry, not a brief built by
                // MapBrief.
                return Mappers.ResponseMapper.MapSuccess(JsonConvert.SerializeObject(existingInstance));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_333",
                    ServiceReturnResult.Failure);
            }
        }

        /// <summary>
        /// Replaces the stored entry matching oldCmcInstanceBrief with one built from
        /// minifiedCmcInstanceBrief. The first argument selects the entry and the second supplies
        /// its new contents.
        /// </summary>
        public SimpleResponse UpdateAhbInstance(MinifiedCmcInstanceBrief oldCmcInstanceBrief, MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                // Check for pre-existing record
                CmcInstanceBrief existingCmcInstanceBrief;
                CmcInstanceBrief existingNewCmcInstanceBrief;

                lock (cmcSessionLock)
                {
                    existingCmcInstanceBrief = Helpers.Session.Instance.CmcInstances.SingleOrDefault(x => new Helpers.CmcEqualityComparer().Equals(x, oldCmcInstanceBrief));

                    if (existingCmcInstanceBrief == null)
                    {
                        return Mappers.ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_332",
                            ServiceReturnResult.Failure);
                    }

                    // Finds any stored entry that the replacement would collide with; it may be
                    // the entry being replaced.
                    existingNewCmcInstanceBrief = Helpers.Session.Instance.CmcInstances.SingleOrDefault(x => new Helpers.CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));
                }

                // If the replacement matches nothing, the update goes ahead. If it matches the
                // same entry as the old value, the identity is unchanged and only label or
                // password edits are allowed. If it matches a different entry, the update would
                // create a duplicate.
                if (existingNewCmcInstanceBrief != null)
                {
                    if (new Helpers.CmcEqualityComparer().Equals(existingCmcInstanceBrief, existingNewCmcInstanceBrief))
                    {
                        // Same identity with the same label and password leaves nothing to change,
                        // so the update is refused with 338. For example, the same instance with
                        // only a new label passes through to the replace below.
                        if (existingCmcInstanceBrief.Label.Equals(minifiedCmcInstanceBrief.Label) && existingCmcInstanceBrief.ConnectionDetails.Password.Equals(minifiedCmcInstanceBrief.ConnectionDetails.Password))
                        {
                            return Mappers.ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_338",
                            ServiceReturnResult.Failure);
                        }
                    }
                    else
                    {
                        // The new details equal another stored instance, so the update is refused
                        // with the duplicate code 329 used by add.
                        return Mappers.ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_329",
                            ServiceReturnResult.Failure);
                    }
                }

                var cmcInstance = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);
                CentralMonitoringConsoleMapper.Map(cmcInstance);
                cmcInstance.LastAttemptedConnect = DateTime.Now;
                cmcInstance.Label = cmcInstance.Label ?? "";
                // Unlike add, the version is cleared, so neither the stored entry nor the returned
                // brief carries one.
                cmcInstance.Version = null;
                var cmcInstanceSummaryBrief = CentralMonitoringConsoleMapper.MapBrief(cmcInstance);

                // Lock here before we create a dupe too
                lock (cmcSessionLock)
                {
                    // Removal and insert share one lock block, so other methods never see the list
                    // with both entries or with neither.
                    Helpers.Session.Instance.CmcInstances.Remove(existingCmcInstanceBrief);
                    Helpers.Session.Instance.CmcInstances.Add(cmcInstance);

                    try
                    {
                        var minifiedCmcList = CentralMonitoringConsoleMapper.Minify(Helpers.Session.Instance.CmcInstances);

                        this.fileProtector.SerializeAndProtect(
                            minifiedCmcList,
                            this.providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);
                    }
                    catch (Exception ex)
                    {
                        this.logProvider.Trace(
                            MethodBase.GetCurrentMethod().Name,
                            "Error Saving CP Instance List. Message: " + ex.Message);
                        // Rolls back in reverse order, restoring the old entry so memory matches
                        // the last saved file.
                        Helpers.Session.Instance.CmcInstances.Remove(cmcInstance);
                        Helpers.Session.Instance.CmcInstances.Add(existingCmcInstanceBrief);
                        throw;
                    }
                }

                return Mappers.ResponseMapper.MapSuccess(JsonConvert.SerializeObject(cmcInstanceSummaryBrief));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_334", ServiceReturnResult.Failure);
            }
        }

        /// <summary>
        /// Probes the instance's agent, records the outcome in the stored entry's error count and
        /// exclusion flag, and returns either a plain brief or an error mapping. The list is not
        /// saved to file here.
        /// </summary>
        public SimpleResponse RefreshAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                CmcInstanceBrief existingCmcInstanceBrief;
                lock (cmcSessionLock)
                {
                    existingCmcInstanceBrief = Helpers.Session.Instance.CmcInstances.SingleOrDefault(x => new Helpers.CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));
                    if (existingCmcInstanceBrief == null)
                    {
                        return Mappers.ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_332",
                            ServiceReturnResult.Failure);
                    }
                }

                // Must unwrap as it did not go through JavaScriptSerializer
                var summaryCmcInstance = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);

                // The connection details come from the caller's copy of the instance, not from the
                // stored entry.
                AgentConnectionDetails connectionDetails = CentralMonitoringConsoleMapper.Map(summaryCmcInstance);

                RetrieveAgentInstancesConnectionResult retrieveResult = null;
                var cmcInstance = new CmcInstance();
                // isInError stays true unless the agent returns Success. isCommsError is set only
                // by a thrown exception, so a non-Success reply counts as reachable.
                var isInError = true;
                var isCommsError = false;
                summaryCmcInstance.LastAttemptedConnect = DateTime.Now;
                summaryCmcInstance.Label = summaryCmcInstance.Label ?? "";
                try
                {
                    // Exceptions from this first call are sorted by the outer catches:
                    // MessageSecurityException becomes AuthenticationError,
                    // AuthenticationException becomes AuthenticationNotSupported, and anything
                    // else becomes ConnectionError.
                    proxy.OpenConnection(
                        connectionDetails,
                        service => { service.ResetResponseChannel(); },
                        null);
                    // Any exception inside this block becomes CommsError, including the one raised
                    // by reading retrieveResult if the callback never set it.
                    try
                    {
                        proxy.OpenConnection(
                            connectionDetails,
                            serviceProxy => { retrieveResult = serviceProxy.RetrieveAgentInstancesConnection(); });

                        // A reply other than Success marks the status Error but leaves
                        // isCommsError false, so the error count below is reset.
                        if (retrieveResult.ReturnResult != ServiceReturnResult.Success)
                        {
                            cmcInstance.ConnectionStatus = CmcConnectionStatus.Error;
                        }
                        else
                        {
                            isInError = false;
                        }
                    }
                    catch (Exception)
                    {
                        isCommsError = true;
                        cmcInstance.ConnectionStatus = CmcConnectionStatus.CommsError;
                    }
                }
                catch (MessageSecurityException)
                {
                    isCommsError = true;
                    cmcInstance.ConnectionStatus = CmcConnectionStatus.AuthenticationError;
                }
                catch (AuthenticationException)
                {
                    isCommsError = true;
                    cmcInstance.ConnectionStatus = CmcConnectionStatus.AuthenticationNotSupported;
                }
                catch (Exception)
                {
                    isCommsError = true;
                    cmcInstance.ConnectionStatus = CmcConnectionStatus.ConnectionError;
                }

                // Each thrown failure adds one to the stored count and copies it to the reply. For
                // example, a count of 4 becomes 5 and sets Exclude on both objects. Any refresh
                // without an exception resets the count to 0 and clears Exclude.
                if (isCommsError)
                {
                    existingCmcInstanceBrief.CommunicationErrorCount++;
                    summaryCmcInstance.CommunicationErrorCount = existingCmcInstanceBrief.CommunicationErrorCount;
                    if (existingCmcInstanceBrief.CommunicationErrorCount >= 5)
                    {
                        existingCmcInstanceBrief.Exclude = true;
                        summaryCmcInstance.Exclude = true;
                    }
                }
                else
                {
                    existingCmcInstanceBrief.CommunicationErrorCount = 0;
                    summaryCmcInstance.CommunicationErrorCount = 0;
                    existingCmcInstanceBrief.Exclude = false;
                    summaryCmcInstance.Exclude = false;
                }

                summaryCmcInstance.Version = cmcInstance.VersionDetails?.Version;
                // When in error, MapError combines the summary with cmcInstance, which holds the
                // ConnectionStatus chosen above. Otherwise a plain brief is returned.
                return Mappers.ResponseMapper.MapSuccess(
                    JsonConvert.SerializeObject(isInError ? CentralMonitoringConsoleMapper.MapError(summaryCmcInstance, cmcInstance) : CentralMonitoringConsoleMapper.MapBrief(summaryCmcInstance)));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_336", ServiceReturnResult.Failure);
            }
        }

        /// <summary>
        /// Asks the instance's agent to reset reconnection status for hostId. The stored entry is
        /// only checked for existence and is left unchanged.
        /// </summary>
        public SimpleResponse ResetHostReconnectionStatus(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief, string hostId)
        {
            try
            {
                CmcInstanceBrief existingCmcInstanceBrief;
                lock (cmcSessionLock)
                {
                    existingCmcInstanceBrief = Helpers.Session.Instance.CmcInstances.SingleOrDefault(x => new Helpers.CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));
                    if (existingCmcInstanceBrief == null)
                    {
                        return Mappers.ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_332",
                            ServiceReturnResult.Failure);
                    }
                }

                // Must unwrap as it did not go through JavaScriptSerializer
                var summaryCmcInstance = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);

                AgentConnectionDetails connectionDetails = CentralMonitoringConsoleMapper.Map(summaryCmcInstance);

                ServiceReturn serviceReturn = null;

                proxy.OpenConnection(
                    connectionDetails,
                    serviceProxy =>
                    {
                        serviceReturn = serviceProxy.ResetHostReconnectionStatus(hostId);
                    });

                // If the callback never ran, serviceReturn is null and this line throws, which the
                // outer catch turns into code 346.
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    // Passes on the agent's own ReturnResult and serviceReturn, together with the
                    // logger details, instead of a generic Failure.
                    return Mappers.ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_346",
                        serviceReturn.ReturnResult,
                        logProvider: logProvider,
                        loggerName: System.Reflection.MethodBase.GetCurrentMethod().Name,
                        serviceReturn: serviceReturn);
                }

                // Success carries an empty payload, since there is nothing to return to the
                // caller.
                return Mappers.ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_346", ServiceReturnResult.Failure);
            }
        }

    }
}
