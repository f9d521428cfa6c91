/*
 * Handles license-key assignment and removal, update checks, SPLA licence handling and the MSP
 * active-mode flag for the agent service. Most calls first check the session token and then hand
 * the work to providers from providerFactory or to unit-of-work repositories. Each failure is
 * caught and returned as a coded Failure result, so these methods do not throw to callers.
 * Assigning a key runs several checks in order (verification, SPLA deactivation, activation count,
 * cluster support) before it writes anything, and it sends activation and portal notices only
 * after the database save.
 */
using System;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Updates;
using Response = Lannoto.Agent.Mappers.Response;
using System.Linq;
using System.Reflection;
using AggregateException = System.AggregateException;


namespace Lannoto.Agent.ServiceImplementation
{
    partial class AgentService
    {
        // dedicated to validating keys presented by the user
        public AgentServiceReturn AssignLicenseKeyToHost(string sessionToken, Host host,
                                                                    string signedLicenseKey, out CannotUseLicenseKeyReason failureReason)
        {
            // The out parameter gets a value before any early return, so callers can read it on
            // every path; token, SPLA and save failures leave it at None.
            failureReason = CannotUseLicenseKeyReason.None;
            try
            {
                // The token check sits inside the outer try, so an exception from
                // VerifySessionToken still ends as a Failure result with code 157.
                if (!VerifySessionToken(sessionToken))
                    return
                        Response.Map(AgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_AGENTSERVICE_337"));

                LicenseDetails licenseDetails = null;
                // This inner try gives verification exceptions their own CANNOTVERIFY code instead
                // of the generic outer code 157.
                try
                {
                    providerFactory.LicensingProvider.VerifyLicenseKey(signedLicenseKey, false, null,
                        out licenseDetails, out failureReason);
                }
                catch (Exception e)
                {
                    return
                        Response.Map(AgentServiceReturnResult.Failure,
                            new Exception("ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001", e));
                }

                // A key is accepted only when details came back and Verified is explicitly true; a
                // null Verified counts as unverified.
                if (licenseDetails == null || licenseDetails.Verified == null ||
                    !licenseDetails.Verified.Value)
                    return
                        Response.Map(AgentServiceReturnResult.Failure,
                            new Exception("ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001"));

                // SPLA keys also need a remote deactivation check, and both a deactivated key and
                // a failed check reject the assignment.
                if (licenseDetails.Spla)
                {
                    try
                    {
                        if (providerFactory.LicensingProvider.IsSplaLicenseDeactivatedCallHome(licenseDetails.LicenseKey))
                        {
                            return
                                Response.Map(AgentServiceReturnResult.Failure,
                                    new Exception("ALTERR_AGENTSERVICE_439"));
                        }
                    }
                    catch (Exception e)
                    {
                        return
                            Response.Map(AgentServiceReturnResult.Failure,
                                new Exception("ALTERR_AGENTSERVICE_440", e));                        
                    }
                }

                // Each check opens its own short-lived context and unit of work, and this block
                // only reads.
                using (var dbContext = providerFactory.Config.DbContext)
                using (var uow = dbContext.CreateUnitOfWork())
                {

                    var existingLicenseReleaseHosts = uow.Hosts.GetByLicenseKey(licenseDetails.LicenseKey);
                    // The target host is left out of the count, comparing IDs case-insensitively.
                    // For example, with ActivationsAllowed 2 and the key on hosts A and B,
                    // reassigning to B counts 1 and passes, but assigning to C counts 2 and fails.
                    var hostsUsingKeyCount = existingLicenseReleaseHosts.Count(hostUsingKey => !hostUsingKey.ID.Equals(host.ID, StringComparison.OrdinalIgnoreCase));
                                                                
                    if (hostsUsingKeyCount >= licenseDetails.ActivationsAllowed)
                    {
                        failureReason = CannotUseLicenseKeyReason.MaxActivationsReached;
                        // The throw goes to the outer catch, which returns Failure with code 157
                        // while failureReason keeps MaxActivationsReached for the caller.
                        throw new Exception("ALTERR_STUB_MaxActivations");
                    }
                }

                using (var dbContext = providerFactory.Config.DbContext)
                using (var uow = dbContext.CreateUnitOfWork())
                {
                    var assigningHost = uow.Hosts.GetHostDetailsOnly(host.ID);
                    // A virtual host's cluster membership is judged by how many hosts share its
                    // ClusterId; other host types are judged by the cluster record's ClusterType.
                    if (assigningHost.HostType == HostType.Virtual) //cluster support check
                    {
                        var hostsInCluster = uow.Hosts.GetByClusterId(assigningHost.ClusterId);
                        // Two hosts with the same ClusterId give a count of 2, which is more than
                        // 1, so the key is rejected unless AllowClusterSupport is set.
                        if (hostsInCluster.ToList().Count > 1 && !licenseDetails.AllowClusterSupport)
                        {
                            failureReason = CannotUseLicenseKeyReason.NotClusterEnabled;
                            throw new Exception("ALTERR_STUB_ClusterSupportRequired");
                        }
                    }
                    else
                    {
                        var cluster = uow.Clusters.Get(assigningHost.ClusterId);
                        if (cluster.ClusterType != ClusterType.NotClustered &&
                                !licenseDetails.AllowClusterSupport)
                        {
                            failureReason = CannotUseLicenseKeyReason.NotClusterEnabled;
                            throw new Exception("ALTERR_STUB_ClusterSupportRequired");
                        }
                    }
                }

                // The license row is upserted before the host is pointed at its key, and the
                // single SaveChanges commits both changes together.
                using (var dbContext = providerFactory.Config.DbContext)
                using (var uow = dbContext.CreateUnitOfWork(false))
                {
                    uow.Licenses.Upsert(licenseDetails);
                    uow.Hosts.SetLicense(host.ID, licenseDetails.LicenseKey);
                    uow.SaveChanges();
                }

                // Activation is reported only after the save succeeds, and the returned task is
                // not awaited, so its outcome never changes this method's result; a missing host
                // HardwareId is sent as an empty string.
                providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.Activate,
                    downloadId,
                    (int)host.HostType, agentProductVersion, licenseDetails.LicenseKey,
                    hardwareId, (String.IsNullOrEmpty(host.HardwareId)) ? "" : host.HardwareId);


                // The portal is told about the changed infrastructure once the assignment is
                // stored.
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync();


                return Response.Success();
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.Failure, new Exception("ALTERR_AGENTSERVICE_157", e));
            }
        }

        public AgentServiceReturn UnassignLicenseKeyFromHost(string sessionToken, Host host)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return
                        Response.Map(AgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_AGENTSERVICE_338"));

                using (var dbContext = providerFactory.Config.DbContext)
                using (var uow = dbContext.CreateUnitOfWork(false))
                {
                    // Only the host's link to its license is removed; the license record stays,
                    // and no activation-service call is made.
                    uow.Hosts.DeleteLicense(host.ID);
                    uow.SaveChanges();
                }

                // The portal is refreshed so it reflects the host's unlicensed state.
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync();

                return Response.Success();
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.Failure, new Exception("ALTERR_AGENTSERVICE_158",e));
            }
        }

        public AgentServiceReturn CheckForUpdate(string sessionToken, out CheckForUpdateDetails checkForUpdateDetails)
        {
            // Stays null whenever the token check or the provider call fails.
            checkForUpdateDetails = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return
                        Response.Map(AgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_AGENTSERVICE_411"));

                checkForUpdateDetails = providerFactory.LicensingProvider.CheckForUpdate(false);
                return Response.Success();
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.Failure, new Exception("ALTERR_AGENTSERVICE_412",e));
            }
        }

        public AgentServiceReturn NotifyHostPushed(string sessionToken, System.Collections.Generic.List<Host> hosts)
        {
            try
            {

                if (!VerifySessionToken(sessionToken))
                    return
                        Response.Map(AgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_AGENTSERVICE_337"));

                // A null hosts list throws, and the outer catch turns that into a Failure with
                // code 157.
                foreach (var host in hosts)
                {

                    // A host without a HardwareId is traced and skipped, so one incomplete host
                    // does not fail the whole batch.
                    if (String.IsNullOrEmpty(host.HardwareId))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, 
                            new Exception("ALTERR_AGENTSERVICE_425"));
                        continue;
                    }

                    // Each remaining host sends a Push action with its own LicenseKeyId and
                    // HardwareId, together with this agent's downloadId and hardwareId; the task
                    // is not awaited.
                    providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.Push,
                        downloadId, (int)host.HostType,
                        agentProductVersion, host.LicenseKeyId,
                        hardwareId,
                        (String.IsNullOrEmpty(host.HardwareId)) ? "" : host.HardwareId);
                }

                return Response.Success();
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.Failure, new Exception("ALTERR_AGENTSERVICE_157", e));
            }
        }

        public AgentServiceReturn UpdateSplaLicensesDeactivations(string sessionToken)
        {
            try
            {

                if (!VerifySessionToken(sessionToken))
                    return
                        Response.Map(AgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_AGENTSERVICE_437"));

                // The deactivation work is left entirely to SplaManager, and any exception becomes
                // a Failure with code 412.
                providerFactory.SplaManager.HandleDeactivations();


                return Response.Success();
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.Failure, new Exception("ALTERR_AGENTSERVICE_412", e));
            }

        }

        public AgentServiceReturn HandleSplaLicense(string sessionToken, bool force)
        {
            try
            {
                // The force flag is passed straight to the MSP provider, and the portal is sent
                // the infrastructure only after handling completes without an exception.
                providerFactory.MspProvider.HandleSplaLicense(force);
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync();

                return Response.Success();
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.Failure, new Exception("ALTERR_AGENTSERVICE_547", e));
            }
        }

        public AgentServiceReturn IsLannotoRmmAvailable(string sessionToken, out bool isAvailable)
        {
            // Availability is reported as true and success is returned without asking any
            // provider.
            isAvailable = true;
            try
            {                
                return Response.Success();
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.Failure, new Exception("ALTERR_AGENTSERVICE_547", e));
            }
        }


        public bool GetMspActiveMode()
        {
            // Returns the shared mspActiveMode field that SetMspActiveMode writes.
            return mspActiveMode;
        }

        public void SetMspActiveMode(bool active)
        {
            // Overwrites the field that GetMspActiveMode reads back.
            mspActiveMode = active;
        }
    }
}
