/*
 * Partial service members that manage the session's list of monitoring-console instances: removing
 * one, replacing its stored connection settings, refreshing its live status and asking it to reset
 * a host's reconnection state. Each method first looks up the stored entry in
 * Session.Instance.CmcInstances under cmcSessionLock. It then works from the caller's minified
 * brief, which CentralMonitoringConsoleMapper unwraps into a configuration and maps to connection
 * details for proxy.OpenConnection. Remove and update change the shared list and then write the
 * whole minified list back through the file protector, restoring the previous entry if that write
 * throws. Each method catches its own exceptions, logs them through logProvider and returns a
 * SimpleResponse built by ResponseMapper, so callers get failure codes instead of exceptions.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel.Activation;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Mappers;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Providers;
using Lannoto.Providers.CmcProvider;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Agent.Proxy;
using Image = Lannoto.UI.Service.Interface.Dto.Image;
using BackupJob = Lannoto.UI.Service.Interface.Dto.BackupJob;
using Lannoto.Contracts.Data.Backup;

#endregion

namespace Lannoto.UI.Service
{
	public partial class UserInterfaceService : IUserInterfaceService
	{
        /// <summary>
        /// Removes the session entry that matches the brief and saves the shortened list. On
        /// success the payload is the removed entry serialized as JSON, and any failure, including
        /// a failed save, yields code 333.
        /// </summary>
        public SimpleResponse RemoveAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)	
		{
            try
            {
                CmcInstanceBrief cmcInstanceBrief;
                // Lookup, removal and save happen inside one lock, so other sections that take
                // cmcSessionLock cannot interleave between the removal and the write.
                lock (cmcSessionLock)
                {
                    // SingleOrDefault returns null when nothing matches under CmcEqualityComparer
                    // and throws when two or more match; that exception reaches the outer catch
                    // and becomes code 333.
                    cmcInstanceBrief =
                        Session.Instance.CmcInstances
                            .SingleOrDefault(x => new CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));

                    if (cmcInstanceBrief == null)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_332");
                    }

                    // The entry is removed before saving because the list written to storage is
                    // built from the session list itself.
                    Session.Instance.CmcInstances.Remove(cmcInstanceBrief);

                    // Set only when the save throws, so the finally block restores the entry only
                    // on failure; the rethrow then sends control to the outer catch.
                    bool rollback = false;
                    try
                    {
                        var minifiedCmcConfigurationList = CentralMonitoringConsoleMapper.Minify(Session.Instance.CmcInstances);
                        // What is written is the whole remaining session list in minified form,
                        // not just the change.
                        providerFactory.FileProtector.SerializeAndProtect(minifiedCmcConfigurationList,
                            providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            string.Format("Error Saving CMC Instance List. Message: {0}", ex.Message));
                        rollback = true;
                        throw;
                    }
                    finally
                    {
                        // Restores the removed entry so that the session keeps it when the save
                        // fails.
                        if (rollback)
                            Session.Instance.CmcInstances.Add(cmcInstanceBrief);
                    }
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(cmcInstanceBrief));
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_333");
            }
		}

		/// <summary>
		/// Replaces a stored instance with the caller's settings. It first checks that the new
		/// host, port and user do not clash with a different entry, then tests the connection, and
		/// finally records the version that was reached.
		/// </summary>
		public SimpleResponse UpdateAhbInstance(MinifiedCmcInstanceBrief oldCmcInstanceBrief, MinifiedCmcInstanceBrief minifiedCmcInstanceBrief) 
		{
		    try
		    {
                CmcInstanceBrief cmcInstanceBrief;
                CmcInstanceBrief existingCmcInstanceBrief;
                lock (cmcSessionLock)
                {
                    // The entry to replace is found by comparing against the new brief through
                    // CmcEqualityComparer; no match gives code 332.
                    cmcInstanceBrief =
                        Session.Instance.CmcInstances
                            .SingleOrDefault(x => new CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));
                    if (cmcInstanceBrief == null)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_332");
                    }

                    // Separately finds any entry with the same host, port and user. Like the
                    // lookup above, SingleOrDefault throws on several matches, and that ends in
                    // code 334.
                    existingCmcInstanceBrief = Session.Instance.CmcInstances.SingleOrDefault(x => x.ConnectionDetails.Host.Equals(minifiedCmcInstanceBrief.ConnectionDetails.Host) && x.ConnectionDetails.Port.Equals(minifiedCmcInstanceBrief.ConnectionDetails.Port) && x.ConnectionDetails.User.Equals(minifiedCmcInstanceBrief.ConnectionDetails.User));
                }

                // If no entry has these connection details, the update goes ahead. A match that is
                // a different entry from the one being replaced fails with 329. A match that is
                // the same entry goes ahead only when the label or the password differs; otherwise
                // it fails with 338.
                if (existingCmcInstanceBrief != null)
                {
                    if (new CmcEqualityComparer().Equals(cmcInstanceBrief, existingCmcInstanceBrief))
                    {
                        // Assume the user is trying to change only the Label
                        if (!cmcInstanceBrief.Label.Equals(minifiedCmcInstanceBrief.Label) || !cmcInstanceBrief.ConnectionDetails.Password.Equals(minifiedCmcInstanceBrief.ConnectionDetails.Password))
                        {
                            // That's fine, go ahead
                        }
                        else
                        {
                            return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_338");
                        }
                    }
                    else
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_329");
                    }
                }

                // Unwrap
                var cmcConfiguration = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);
                
                // Connection details come from the unwrapped new configuration, so the test below
                // targets the new settings, not the stored ones.
                var newConnectionDetails = CentralMonitoringConsoleMapper.Map(cmcConfiguration);

                Agent.Interface.Data.AgentServiceReturn retrieveAgentInstancesConnectionResult = null;
                var cmcInstance = new Contracts.Data.CentralMonitoringConsole.CmcInstance();

                // Version is cleared here and set later, after the connection attempt, from
                // whatever version details the instance reported.
                cmcConfiguration.LastAttemptedConnect = DateTime.Now;
                cmcConfiguration.Label = cmcConfiguration.Label ?? "";
                cmcConfiguration.Version = null;

                // This verification call sits outside the inner try, so an exception here skips
                // the session update and returns code 334 through the outer catch.
                proxy.OpenConnection(newConnectionDetails, VerifyAgentConnection, null, Agent.Proxy.AgentServiceClientManager.AgentServiceTimeoutType.BackupJob);

                CmcInstanceSummaryBrief cmcInstanceSummary;
                try
                {
                    // The callback fills cmcInstance from the output of the remote
                    // RetrieveAgentInstances call; the variables it assigns are captured, so they
                    // can be read after OpenConnection returns.
                    proxy.OpenConnection(newConnectionDetails, serviceProxy => 
                    {
                        // Test newly configured instance's connection
                        BackupAgent[] backupAgents = null;
                        LicenseInfo licenseInfo = null;
                        ImageSet imageSet = null;
                        ImageSet fileSet = null;
                        VersionDetails versionDetails = null;

                        retrieveAgentInstancesConnectionResult = serviceProxy.GetService<Agent.Interface.IAgentCentralMonitoringConsole>().RetrieveAgentInstances(
                               out backupAgents,
                               out licenseInfo,
                               out imageSet,
                               out fileSet,
                               out versionDetails);

                        cmcInstance = CentralMonitoringConsoleMapper.Map(cmcConfiguration, backupAgents, licenseInfo, imageSet, fileSet, versionDetails);
                    }
                    , null, Agent.Proxy.AgentServiceClientManager.AgentServiceTimeoutType.BackupJob);

                    // An unsuccessful remote result returns code 330 with the result details
                    // before the session is touched, so the stored entry stays as it was.
                    if (retrieveAgentInstancesConnectionResult.ReturnResult != Agent.Interface.Data.AgentServiceReturnResult.Successful)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_330", retrieveAgentInstancesConnectionResult.ReturnResult, ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, retrieveAgentInstancesConnectionResult);
                    }

                    cmcInstanceSummary = CentralMonitoringConsoleMapper.Map(cmcConfiguration, cmcInstance);
                }
                catch (Exception)
                {
                    // Any exception during retrieval is recorded as IncompatibleVersion. The
                    // update still continues and stores the new settings, returning an error
                    // summary.
                    cmcInstance.ConnectionStatus = Contracts.Data.CentralMonitoringConsole.CmcConnectionStatus.IncompatibleVersion;
                    cmcInstanceSummary = CentralMonitoringConsoleMapper.MapError(cmcConfiguration, cmcInstance);
                }
		        
		        // Removal, version assignment, addition and save run under the lock, so other
		        // sections that take cmcSessionLock cannot see the list between the removal and
		        // the addition.
		        lock (cmcSessionLock)
		        {
		            // Remove existing instance
                    Session.Instance.CmcInstances.Remove(cmcInstanceBrief);

                    // Ensure we use the current version for this instance
                    cmcConfiguration.Version = cmcInstance.VersionDetails != null
                            ? cmcInstance.VersionDetails.Version
                            : null;

                    // Update the session with the new configuration
                    Session.Instance.CmcInstances.Add(cmcConfiguration);

                    // On a failed save, the finally block swaps the new configuration back out for
                    // the previous entry. The rethrow then reaches the outer catch, which returns
                    // 334.
                    var rollback = false;
                    try
                    {
                        // Save the valued instances to disk for future usage
                        var minifiedCmcConfigurationList = CentralMonitoringConsoleMapper.Minify(Session.Instance.CmcInstances);
                        providerFactory.FileProtector.SerializeAndProtect(minifiedCmcConfigurationList, providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Error Saving CMC Instance List. Message: {0}", ex.Message));
                        rollback = true;
                        throw;
                    }
                    finally
                    {
                        if (rollback)
                        {
                            // Update session with last known good configuration
                            Session.Instance.CmcInstances.Remove(cmcConfiguration);
                            Session.Instance.CmcInstances.Add(cmcInstanceBrief);
                        }
                    }
                }

                // The payload is the summary built above: either the full mapping, or the error
                // mapping after a failed retrieval.
                string serializedPayload = new JsonSerializer().Serialize(cmcInstanceSummary);
                return ResponseMapper.MapSuccess(serializedPayload);
            }
		    catch (Exception e)
		    {
		        logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
		        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_334");
		    }
		}

		/// <summary>
		/// Tests a stored instance's current connection and returns its status, updating the
		/// session entry's failure counter and exclusion flag. Connection failures are reported
		/// inside a successful response, and only unexpected errors give code 336. It finds the
		/// entry by Label alone and writes nothing to storage.
		/// </summary>
		public SimpleResponse RefreshAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
		{
		    try
		    {
		        CmcInstanceBrief cmcInstanceBrief;
		        lock (cmcSessionLock)
		        {
		            // Lookup is by Label only, so two entries sharing a label make SingleOrDefault
		            // throw, which ends in code 336.
		            cmcInstanceBrief =
		                Session.Instance.CmcInstances
		                    .SingleOrDefault(x => x.Label.Equals(minifiedCmcInstanceBrief.Label));
		            if (cmcInstanceBrief == null)
		            {
		                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_332");
		            }
		        }
                
                // Unwrap
                var cmcConfiguration = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);

                var connectionDetails = CentralMonitoringConsoleMapper.Map(cmcConfiguration);

                Agent.Interface.Data.AgentServiceReturn retrieveAgentInstancesConnectionResult = null;
                var cmcInstance = new Contracts.Data.CentralMonitoringConsole.CmcInstance();

		        // bConnectSuccessful starts true and is set to false only when retrieval returns
		        // Successful; while it is true, the final step uses MapError. bConnectException
		        // marks the failures that count toward exclusion.
		        var bConnectSuccessful = true;
		        var bConnectException = false;


                cmcConfiguration.LastAttemptedConnect = DateTime.Now;
                cmcConfiguration.Label = cmcConfiguration.Label ?? "";
		        try
		        {
                    // The catch clauses below classify exceptions from this verification call:
                    // MessageSecurityException as IncompatibleVersion, AuthenticationException as
                    // FingerPrintError and anything else as NoCommunication. The specific types
                    // must precede the general Exception clause, as C# requires.
                    proxy.OpenConnection(connectionDetails, VerifyAgentConnectionOnRefresh, null, Agent.Proxy.AgentServiceClientManager.AgentServiceTimeoutType.BackupJob);

                    try
                    {
                        // Exceptions from this retrieval are caught by the inner handler as
                        // ConnectionError, so they never reach the outer classification.
                        proxy.OpenConnection(connectionDetails, serviceProxy =>
                        {
                            // Test newly configured instance's connection
                            BackupAgent[] backupAgents = null;
                            LicenseInfo licenseInfo = null;
                            ImageSet imageSet = null;
                            ImageSet fileSet = null;
                            VersionDetails versionDetails = null;

                            retrieveAgentInstancesConnectionResult = serviceProxy.GetService<Agent.Interface.IAgentCentralMonitoringConsole>().RetrieveAgentInstances(out backupAgents, out licenseInfo, out imageSet, out fileSet, out versionDetails);

                            cmcInstance = CentralMonitoringConsoleMapper.Map(cmcConfiguration, backupAgents, licenseInfo, imageSet, fileSet, versionDetails);
                        }
                        , null, Agent.Proxy.AgentServiceClientManager.AgentServiceTimeoutType.BackupJob);

                        // An unsuccessful result counts as a RetrievalError but not as an
                        // exception. The failure counter is therefore reset below, while the error
                        // mapping is still returned.
                        if (retrieveAgentInstancesConnectionResult.ReturnResult != Agent.Interface.Data.AgentServiceReturnResult.Successful)
                        {
                            cmcInstance.ConnectionStatus = Contracts.Data.CentralMonitoringConsole.CmcConnectionStatus.RetrievalError;
                        }
                        else
                        {
                            bConnectSuccessful = false;
                        }
                    }
                    catch (Exception)
                    {
                        bConnectException = true;
                        cmcInstance.ConnectionStatus = Contracts.Data.CentralMonitoringConsole.CmcConnectionStatus.ConnectionError;
                    }
                }
                catch (System.ServiceModel.Security.MessageSecurityException)
                {
                    bConnectException = true;
                    cmcInstance.ConnectionStatus = Contracts.Data.CentralMonitoringConsole.CmcConnectionStatus.IncompatibleVersion;
                }
                catch (AuthenticationException)
                {
                    bConnectException = true;
                    cmcInstance.ConnectionStatus = Contracts.Data.CentralMonitoringConsole.CmcConnectionStatus.FingerPrintError;
                }
                catch (Exception)
                {
                    bConnectException = true;
                    cmcInstance.ConnectionStatus = Contracts.Data.CentralMonitoringConsole.CmcConnectionStatus.NoCommunication;
                }

                // Example: an entry with CommunicationErrorCount 4 that fails again reaches 5, and
                // both the session entry and the returned configuration are marked Exclude. A
                // refresh without an exception resets the count to 0 and clears Exclude.
                if (bConnectException)
                {
                    // The count lives on the session entry, so it accumulates across refreshes
                    // within the session; the returned configuration only copies it.
                    cmcInstanceBrief.CommunicationErrorCount++;
                    cmcConfiguration.CommunicationErrorCount = cmcInstanceBrief.CommunicationErrorCount;
                    if (cmcInstanceBrief.CommunicationErrorCount >= 5)
                    {
                        cmcInstanceBrief.Exclude = true;
                        cmcConfiguration.Exclude = true;
                    }
                }
                else
                {
                    cmcInstanceBrief.CommunicationErrorCount =0;
                    cmcConfiguration.CommunicationErrorCount = 0;

                    cmcInstanceBrief.Exclude = false;
                    cmcConfiguration.Exclude = false;
                }

                // Version is null whenever no version details were mapped, for example when the
                // connection failed before retrieval.
                cmcConfiguration.Version = cmcInstance.VersionDetails != null
                        ? cmcInstance.VersionDetails.Version
                        : null; // If the instance is unreachable the value of the variable 'cmcInstance' here will be empty;

                // Every path that reaches here returns success; the error mapping carries the
                // status set above, such as RetrievalError or NoCommunication.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(bConnectSuccessful?
                    CentralMonitoringConsoleMapper.MapError(cmcConfiguration, cmcInstance):
                    CentralMonitoringConsoleMapper.Map(cmcConfiguration, cmcInstance)));
		    }
		    catch (Exception e)
		    {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_336");
            }
        }


        /// <summary>
        /// Asks the instance's agent to reset the reconnection status for hostId. The stored entry
        /// is only checked for existence, and nothing in the session changes.
        /// </summary>
        public SimpleResponse ResetHostReconnectionStatus(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief, string hostId)
        {
            try
            {
                CmcInstanceBrief cmcInstanceBrief;
                lock (cmcSessionLock)
                {
                    cmcInstanceBrief =
                        Session.Instance.CmcInstances
                            .SingleOrDefault(x => new CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));
                    if (cmcInstanceBrief == null)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_332");
                    }
                }

                // Unwrap
                var cmcConfiguration = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);
                var connectionDetails = CentralMonitoringConsoleMapper.Map(cmcConfiguration);
                Agent.Interface.Data.AgentServiceReturn resetHostReconnectionStatus = null;
                // resetHostReconnectionStatus is assigned inside the callback and read only after
                // OpenConnection returns.
                proxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    resetHostReconnectionStatus = serviceProxy.ResetHostReconnectionStatus(hostId);
                }
                    , null, Agent.Proxy.AgentServiceClientManager.AgentServiceTimeoutType.BackupJob);
                // A non-successful result and any exception both give code 346. Only the
                // non-successful result passes the remote result and logProvider to
                // ResponseMapper.
                if (resetHostReconnectionStatus.ReturnResult != Agent.Interface.Data.AgentServiceReturnResult.Successful)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_346", resetHostReconnectionStatus.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, resetHostReconnectionStatus);
                }
                else
                {
                    // Success carries an empty payload, since the reset returns nothing to
                    // display.
                    return ResponseMapper.MapSuccess(String.Empty);
                }
            }
            catch(Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_346");
            }
        }

    }
}
