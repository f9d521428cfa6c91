/*
 * Exposes agent operations through REST-shaped responses: protocol version, job status of an
 * operation, license assignment and host listing, plus helpers for validating and updating
 * retention policies. Every public call follows the same path. It resolves the session token to a
 * stored agent connection, opens the proxy with a delegate that calls the agent interface, then
 * turns the returned ServiceReturn or any thrown exception into a response through ResponseMapper.
 * The shared connections list is read under a lock. A token that matches no connection raises
 * AuthenticationException before any agent call, so each call can report its own authentication
 * error code.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using Lannoto.Common.Tracing;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Interface.Data;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Rest.Library.Mappers;
using System.ServiceModel;
using System.Linq;
using Lannoto.Services.Rest.Library.Interface.DTO;


namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        #region Protocol

        /// <summary>
        /// Returns the static protocol version with no session or agent call; the try block only
        /// matters if mapping or reading the value throws, which is reported as ALTERR_REST_052.
        /// </summary>
        public SimpleResponse GetProtocolVersion()
        {
            var retval = new SimpleResponse();

            try
            {
                retval.Data = RestService.ProtocolVersion;

                ResponseMapper.MapSuccess(retval);

                return retval;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);

                ResponseMapper.MapFail(retval, "ALTERR_REST_052", e);

                return retval;
            }
        }

        #endregion
        #region Operations

        /// <summary>
        /// Asks the agent for the job statuses of one operation and copies only the list of
        /// statuses into the response. Unknown operations, bad tokens and any other failures each
        /// map to a distinct error code.
        /// </summary>
        public JobStatusesResponse GetOperationStatus(string sessionToken, string operationGuid)
        {
            var retval = new JobStatusesResponse();

            try
            {
                // The lambda assigns these locals through out parameters, so they must exist
                // before the proxy call and are read after it returns.
                float? progressResult = null;
                float? progressForJobResult = null;
                float? processedResult = null;
                var jobStatuses = new List<JobStatus>();
                // This starts true, so if the agent call never sets it the method goes on to
                // report success with the empty status list.
                var operationExists = true;

                // Called inside the try so that an unknown token reaches the
                // AuthenticationException handler and is reported as ALTERR_REST_076 instead of
                // the generic ALTERR_REST_049.
                var connection = this.GetConnectionFromSessionToken(sessionToken);
                // The delegate runs with the connection that the proxy opened. A status query uses
                // the Short timeout, while the license and retention updates below use Long.
                proxy.OpenConnection(connection, new OpenConnectionDelegate<IAgentService>((IAgentService serviceProxy) =>
                {
                    OperationStatus OperationStatus = ((IAgentSupportedOperations)serviceProxy).GetOperationStatus(operationGuid, sessionToken, out progressResult, out progressForJobResult, out processedResult, out jobStatuses, out operationExists);

                }), null, ServiceTimeoutType.Short);
                // When the agent reports no such operation, the response fails with
                // ALTERR_REST_081 and Statuses is left unset.
                if (!operationExists)
                {
                    ResponseMapper.MapFail(retval, "ALTERR_REST_081");

                    return retval;
                }
                retval.Statuses = jobStatuses;

                ResponseMapper.MapSuccess(retval);

                return retval;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);

                ResponseMapper.MapFail(retval, "ALTERR_REST_076", e);

                return retval;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);

                ResponseMapper.MapFail(retval, "ALTERR_REST_049", e);

                return retval;
            }
        }
        #endregion
        #region Licenses

        /// <summary>
        /// Sends a license to the agent after local validation. The key is converted by
        /// LicenseDataMapper into the agent's contract type before the ConfigLicenseUpdate call.
        /// </summary>
        public SimpleResponse AssignLicense(string sessionToken, LicenseData licenseData)
        {
            var retval = new SimpleResponse();

            try
            {
                // The ArgumentNullException thrown here is not an AuthenticationException. It
                // falls to the general handler, so a missing field and a rejected license both
                // surface as ALTERR_REST_183, the first with the exception and the second with the
                // ReturnResult.
                ValidateParameters(licenseData);

                ServiceReturn result = null;
                // Must be definitely assigned before the lambda captures it as an out argument;
                // None is the starting value.
                Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason cannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason.None;

                var connection = this.GetConnectionFromSessionToken(sessionToken);
                proxy.OpenConnection(connection, new OpenConnectionDelegate<IAgentService>((IAgentService serviceProxy) =>
                {
                    result = ((IAgentConfiguration)serviceProxy).ConfigLicenseUpdate(sessionToken,
                                                                                     Mappers.LicenseDataMapper.ToLicenseData(licenseData),
                                                                                     out cannotUseLicenseKeyReason);

                }), null, ServiceTimeoutType.Long);

                // The delegate is what assigns result, so this check reads the value the agent
                // returned during OpenConnection.
                if (result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Ok)
                {
                    ResponseMapper.MapFail(retval, "ALTERR_REST_183", result.ReturnResult);

                    return retval;
                }

                ResponseMapper.MapSuccess(retval);

                return retval;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);

                ResponseMapper.MapFail(retval, "ALTERR_REST_074", e);

                return retval;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);

                ResponseMapper.MapFail(retval, "ALTERR_REST_183", e);

                return retval;
            }
        }

        /// <summary>
        /// Checks the object first, then HostId, then SignedKey, and throws on the first problem
        /// only. An empty string is treated the same as null, and the exception's parameter name
        /// tells which field failed.
        /// </summary>
        private void ValidateParameters(LicenseData licenseData)
        {
            if (licenseData == null)
                throw new ArgumentNullException("licenseData");

            if (string.IsNullOrEmpty(licenseData.HostId))
                throw new ArgumentNullException("HostId");

            if (string.IsNullOrEmpty(licenseData.SignedKey))
                throw new ArgumentNullException("SignedKey");
        }
        #endregion
        #region Retries/Resume after production rollback
        #endregion
        #region Session
        #region Connections



        /// <summary>
        /// Finds the stored connection whose token equals the given one, ignoring case, and returns
        /// the first match in list order. The lock keeps the list from changing during the scan; it
        /// is released before the throw.
        /// </summary>
        AgentConnectionDetails GetConnectionFromSessionToken(string sessionToken)
        {
            lock (connections)
            {
                foreach (var connection in connections)
                {
                    if (connection.SessionToken.Equals(sessionToken,
                        StringComparison.OrdinalIgnoreCase))
                        return connection;
                }
            }

            // A null, empty or unknown token ends here, and callers rely on this exception type to
            // choose their authentication error code.
            throw new AuthenticationException();
        }

        #endregion
        #endregion
        #region Errors


        #endregion
        #region Hosts

        /// <summary>
        /// Loads all configured hosts from the agent, optionally narrows them by hypervisor type,
        /// then opens one more connection per host to count its guests before mapping each host to
        /// the REST DTO.
        /// </summary>
        HostsResponse FetchHosts(string sessionToken, string platformType)
        {

            var retval = new HostsResponse();

            try
            {
                ServiceReturn result = null;
                // Starts empty so the variable is assigned before the lambda overwrites it through
                // the out parameter.
                IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.Host> configHosts = new List<Lannoto.Vmb.SharedContracts.Data.Config.Host>();
                var hosts = new List<Lannoto.Contracts.Dto.Rest.Host>();

                var connection = this.GetConnectionFromSessionToken(sessionToken);
                proxy.OpenConnection(connection, new OpenConnectionDelegate<IAgentService>((IAgentService serviceProxy) =>
                {
                    result = ((IAgentConfiguration)serviceProxy).ConfigHostsGet(sessionToken, out configHosts);

                }), null, ServiceTimeoutType.Short);

                if (result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Ok)
                {
                    ResponseMapper.MapFail(retval, "ALTERR_REST_008", result.ReturnResult);

                    return retval;
                }

                // The match is case-insensitive through ToUpper, so "hyperv" and "HyperV" both
                // filter. Any other value, such as "xen", leaves the full host list unfiltered.
                var internalPlatformType = platformType.ToUpper();
                switch (internalPlatformType)
                {
                    case "HYPERV":
                        // Where is deferred, so the filter is only evaluated when the foreach
                        // below enumerates configHosts.
                        configHosts = configHosts.Where(h => h.Type == Lannoto.Vmb.SharedContracts.Data.Host.HostHypervisorType.HyperV);
                        break;
                    case "VMWARE":
                        configHosts = configHosts.Where(h => h.Type == Lannoto.Vmb.SharedContracts.Data.Host.HostHypervisorType.VMWare);
                        break;
                }


                foreach (var configHostLocal in configHosts)
                {
                    var vmCount = 0;

                    // The guests are fetched once per host, and the count is the size of this
                    // host's own entry, keyed by host id; a host with no entry counts 0.
                    proxy.OpenConnection(connection, new OpenConnectionDelegate<IAgentService>((IAgentService serviceProxy) =>
                    {
                        Dictionary<string, List<Lannoto.Vmb.SharedContracts.Data.Config.LannotoGuest>> lannotoGuests;
                        result = ((IAgentConfiguration)serviceProxy).ConfigGuestsGet(sessionToken, out lannotoGuests);
                        // A failed guest query returns from the delegate with vmCount still 0, and
                        // the host is still added. This overwrites the shared result, which is not
                        // checked again after the loop.
                        if (result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Ok) return;

                        if (lannotoGuests.TryGetValue(configHostLocal.ID, out var hostGuests))
                        {
                            vmCount = hostGuests.Count;
                        }
                    }), null, ServiceTimeoutType.Short);

                    hosts.Add(HostMapper.MapHost(configHostLocal, vmCount));
                };

                retval.Hosts = hosts;
                ResponseMapper.MapSuccess(retval);

                return retval;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);

                ResponseMapper.MapFail(retval, "ALTERR_REST_058", e);

                return retval;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);

                ResponseMapper.MapFail(retval, "ALTERR_REST_009", e);

                return retval;
            }
        }

        #endregion
        #region Retention Polcies

        /// <summary>
        /// Checks that all three GFS counts are present, then that each parses as an int, then that
        /// the counts nest. Months may not exceed twelve times the years, and weeks may not exceed
        /// four times the months. The first missing or unparsable value throws at once, while both
        /// nesting checks run and their messages are joined into one exception.
        /// </summary>
        private void ParseAndValidateGfsValues(string GfsArchiveWeekly, string GfsArchiveMonthly, string GfsArchiveYearly)
        {
            if (string.IsNullOrEmpty(GfsArchiveWeekly))
            {
                throw new ArgumentNullException("GfsArchiveWeekly");
            }
            if (string.IsNullOrEmpty(GfsArchiveMonthly))
            {
                throw new ArgumentNullException("GfsArchiveMonthly");
            }
            if (string.IsNullOrEmpty(GfsArchiveYearly))
            {
                throw new ArgumentNullException("GfsArchiveYearly");
            }

            // A non-numeric value throws InvalidCastException, with the raw text as its message,
            // so the caller can show what was entered.
            if (!int.TryParse(GfsArchiveWeekly, out int weekly))
            {
                throw new InvalidCastException(GfsArchiveWeekly);
            }

            if (!int.TryParse(GfsArchiveMonthly, out int monthly))
            {
                throw new InvalidCastException(GfsArchiveMonthly);
            }

            if (!int.TryParse(GfsArchiveYearly, out int yearly))
            {
                throw new InvalidCastException(GfsArchiveYearly);
            }

            // Starts null so that the final check can tell whether any rule failed; += on null
            // yields just the appended text.
            string errorMessage = null;
            // With yearly 2 the limit is 24 months, so monthly 25 adds this message and monthly 24
            // passes.
            if (monthly > yearly * 12)
            {
                var maxMonthsFromYears = yearly * 12;
                var requiredYearsFromMonths = Math.Round((double)(monthly / 12), 0, MidpointRounding.AwayFromZero);
                errorMessage += $"Please reduce the value of months to less than '{maxMonthsFromYears}' or increase the value of years to a minimum of '{requiredYearsFromMonths}' years." + Environment.NewLine;
            }
            // With monthly 6 the limit is 24 weeks, so weekly 25 adds this message. The two checks
            // are independent and can both append.
            if (weekly > monthly * 4)
            {
                var maxWeeksFromMonths = monthly * 4;
                var requiredMonthsFromWeeks = Math.Round((double)(weekly / 4), 0, MidpointRounding.AwayFromZero);
                errorMessage += $"Please reduce the value of weeks to less than '{maxWeeksFromMonths}' or increase the value of months to a minimum of '{requiredMonthsFromWeeks}' months. " +
                                "Please ensure that the value of weeks is not larger than the value of months." + Environment.NewLine;
            }

            // The combined text goes into the message argument, and "Gfs values" becomes the
            // parameter name.
            if (errorMessage != null)
                throw new ArgumentOutOfRangeException("Gfs values", errorMessage);

        }

        /// <summary>
        /// Fetches every retention policy from the agent and replaces the caller's list with the
        /// REST-mapped version. The agent's ServiceReturn is returned for the caller to check.
        /// </summary>
        private ServiceReturn GetAllRetentionPoliciesWithoutVms(string sessionToken, AgentConnectionDetails connection, ref List<RetentionPolicy> retentionPolicies)
        {
            ServiceReturn serviceReturn = null;
            List<Lannoto.Contracts.Data.Config.RetentionPolicy> policies = null;
            proxy.OpenConnection(connection, new OpenConnectionDelegate<IAgentService>((IAgentService serviceProxy) =>
            {
                serviceReturn = ((IAgentConfiguration)serviceProxy).ConfigRetentionPoliciesGet(sessionToken, out policies);

                if (serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Ok)
                {
                    return;
                }
            }), null, ServiceTimeoutType.Short);

            // Runs after the connection closes and maps whatever the agent placed in policies,
            // whatever the ReturnResult.
            retentionPolicies = RetentionPolicyMapper.ToRestRetentionPolicyList(policies);

            return serviceReturn;
        }


        /// <summary>
        /// Two policies count as the same when retention days, archival policy, the three GFS
        /// counts and the primary flag all match. The enum is cast to int to compare with the REST
        /// model, and the assigned VMs are ignored.
        /// </summary>
        private bool RetentionPolicyAlreadyExists(List<RetentionPolicy> allPolicies, Lannoto.Contracts.Data.Config.RetentionPolicy policy)
        {
            return allPolicies.Any(p => p.RetentionDays == policy.RetentionDays &&
                                              p.GfsArchivalPolicy == (int)policy.GfsArchivalPolicy &&
                                              p.GfsArchiveWeekly == policy.GfsArchiveWeekly &&
                                              p.GfsArchiveMonthly == policy.GfsArchiveMonthly &&
                                              p.GfsArchiveYearly == policy.GfsArchiveYearly &&
                                              p.IsPrimary == policy.IsPrimary);
        }


        /// <summary>
        /// Sends one combined retention update to the agent: per-VM updates, at most one policy to
        /// upsert and at most one to delete. The outcome is mapped to ALTERR_REST_181 on failure,
        /// or to ALTERR_REST_074 for authentication errors.
        /// </summary>
        private SimpleResponse UpsertRetentionPolicy(string sessionToken,
                                                            AgentConnectionDetails connection,
                                                            List<Contracts.Data.Config.RetentionPolicyUpdate> retentionPoliciesUpdate,
                                                            Lannoto.Contracts.Data.Config.RetentionPolicy retentionPolicyToUpsert,
                                                            Lannoto.Contracts.Data.Config.RetentionPolicy retentionPolicyToDelete,
                                                            SecurityChallengeCredentials securityChallengeCredentials)
        {
            ServiceReturn serviceReturn = null;
            // Null inputs become empty lists, so the agent always receives three lists, and a
            // single policy is wrapped in a one-element list.
            var policyUpdateList = retentionPoliciesUpdate ?? new List<Contracts.Data.Config.RetentionPolicyUpdate>();
            var policyToUpsertList = retentionPolicyToUpsert != null ? new List<Lannoto.Contracts.Data.Config.RetentionPolicy>() { retentionPolicyToUpsert } : new List<Lannoto.Contracts.Data.Config.RetentionPolicy>();
            var policyToDeleteList = retentionPolicyToDelete != null ? new List<Lannoto.Contracts.Data.Config.RetentionPolicy>() { retentionPolicyToDelete } : new List<Lannoto.Contracts.Data.Config.RetentionPolicy>();
            var retval = new SimpleResponse();

            try
            {
                // Uses the Long timeout because the update may touch many VMs. The agent's extra
                // out result is discarded.
                proxy.OpenConnection(connection, new OpenConnectionDelegate<IAgentService>((IAgentService serviceProxy) =>
                {
                    serviceReturn = ((IAgentConfiguration)serviceProxy).ConfigUpdateRetentionPolicies(sessionToken,
                                                                                                         policyUpdateList,
                                                                                                         policyToUpsertList,
                                                                                                         policyToDeleteList,
                                                                                                         securityChallengeCredentials.ToSecurityChallengeCredentials(),
                                                                                                         out _);

                }), null, ServiceTimeoutType.Long);

                if (serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Ok)
                {

                    ResponseMapper.MapFail(retval, "ALTERR_REST_181", serviceReturn.ReturnResult);

                    return retval;
                }
                ResponseMapper.MapSuccess(retval);
                return retval;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(retval, "ALTERR_REST_074", e);
                return retval;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(retval, "ALTERR_REST_181", e);
                return retval;
            }
        }

        /// <summary>
        /// Builds one RetentionPolicyUpdate per VM in the new policy, each carrying both primary
        /// and secondary retention days. The side the new policy does not cover is taken from the
        /// policy that currently holds that VM. Each VM must already appear in a policy of the
        /// opposite kind; otherwise the lookup yields null and reading RetentionDays throws.
        /// </summary>
        private List<Contracts.Data.Config.RetentionPolicyUpdate> UpdateRetentionPolicyPerVm(RetentionPolicy newRetentionPolicy, List<RetentionPolicy> allRetentionPolicies)
        {
            List<Contracts.Data.Config.RetentionPolicyUpdate> policyUpdateList = new List<Contracts.Data.Config.RetentionPolicyUpdate>();
            GfsArchivalPolicy gfsArchivalPolicy = (GfsArchivalPolicy)newRetentionPolicy.GfsArchivalPolicy;
            var gfsArchiveWeekly = newRetentionPolicy.GfsArchiveWeekly;
            var gfsArchiveMonthly = newRetentionPolicy.GfsArchiveMonthly;
            var gfsArchiveYearly = newRetentionPolicy.GfsArchiveYearly;

            foreach (var vmId in newRetentionPolicy.LannotoVirtualMachineRefs)
            {
                int secondaryRetentionDays;
                int retentionDays;

                // For a primary policy, the GFS settings come from the new policy and only the
                // secondary days are looked up per VM.
                if (newRetentionPolicy.IsPrimary)
                {
                    retentionDays = newRetentionPolicy.RetentionDays;
                    secondaryRetentionDays = GetRetentionPolicyByVmId(allRetentionPolicies, vmId, false).RetentionDays;
                }
                else
                {
                    // For a secondary policy, days and all GFS settings come from the VM's current
                    // primary policy. Every iteration reassigns them, so values from one VM never
                    // carry into the next.
                    secondaryRetentionDays = newRetentionPolicy.RetentionDays;
                    var primaryPolicy = GetRetentionPolicyByVmId(allRetentionPolicies, vmId, true);
                    retentionDays = primaryPolicy.RetentionDays;

                    gfsArchivalPolicy = (GfsArchivalPolicy)primaryPolicy.GfsArchivalPolicy;
                    gfsArchiveWeekly = primaryPolicy.GfsArchiveWeekly;
                    gfsArchiveMonthly = primaryPolicy.GfsArchiveMonthly;
                    gfsArchiveYearly = primaryPolicy.GfsArchiveYearly;
                }
                // VirtualMachineDbIds holds only this VM, so VMs that share a policy still get
                // separate updates.
                var update = new Contracts.Data.Config.RetentionPolicyUpdate
                {
                    RetentionDays = retentionDays,
                    GfsArchivalPolicy = gfsArchivalPolicy,
                    GfsArchiveWeekly = gfsArchiveWeekly,
                    GfsArchiveMonthly = gfsArchiveMonthly,
                    GfsArchiveYearly = gfsArchiveYearly,
                    SecondaryRetentionDays = secondaryRetentionDays,
                    VirtualMachineDbIds = new List<string> { vmId }
                };
                policyUpdateList.Add(update);
            }

            return policyUpdateList;
        }

        /// <summary>
        /// Returns the first policy with the given primary flag that lists the VM, or null if there
        /// is none; list order decides which policy wins when several match.
        /// </summary>
        private RetentionPolicy GetRetentionPolicyByVmId(List<RetentionPolicy> allPolicies, string vmId, bool isPrimary)
        {
            return allPolicies.Where(policy => policy.IsPrimary == isPrimary && policy.LannotoVirtualMachineRefs.Contains(vmId)).FirstOrDefault();
        }

        #endregion
    }
}
