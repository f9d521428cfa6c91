/*
 * Exposes MSP registration and retention policy operations by forwarding them to an agent service
 * through this.proxy.OpenConnection. The agent's result is captured inside the delegate and then
 * turned into a response object with ResponseMapper. Each public method resolves an agent
 * connection from the session token, catches exceptions, and reports AuthenticationException and
 * other exceptions under distinct error codes. Retention policy operations first load the policy
 * list without VMs. They then fill each policy's VM references by matching the agent's VM
 * configuration list against that policy's retention settings, and finally submit changes through
 * UpsertRetentionPolicy as updates, an added policy or a deleted policy.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Factories;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Services.Rest.Library.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Security.Authentication;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Tracing = Lannoto.Common.Tracing;
using RetentionPolicy = Lannoto.Services.Rest.Library.Interface.DTO.RetentionPolicy;
using SecurityChallengeCredentials = Lannoto.Services.Rest.Library.Interface.POST.SecurityChallengeCredentials;
using UserLoginCredentials = Lannoto.Contracts.Data.Rest.UserLoginCredentials;

namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        public BaseResponse UnregisterFromMsp(string sessionToken, UserLoginCredentials userLoginCredentials)
        {
            ServiceReturn unRegisterFromMspResult;
            var success = new BaseResponse();

            try
            {
                // A lambda's assignment does not count for definite assignment, so the variable
                // must hold a value before it can be read after OpenConnection; the delegate's
                // assignment is the only real source of the result.
                unRegisterFromMspResult = null;

                var connection = GetConnectionFromSessionToken(sessionToken);

                // The login credentials are converted to security challenge credentials before the
                // agent's MspUnregister call; the ServiceReturn it gives back decides which
                // response is built below.
                this.proxy.OpenConnection(connection,
                    delegate (IAgentService serviceProxy)
                    {
                        unRegisterFromMspResult = serviceProxy.MspUnregister(sessionToken,
                            SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(userLoginCredentials));
                    });

                if (unRegisterFromMspResult.ReturnResult == ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(success);
                    return success;
                }
                
                // The agent's InvalidArgument verdict gets its own code, 167; every other
                // non-success result falls through to 141 with the result attached.
                if (unRegisterFromMspResult.ReturnResult == ServiceReturnResult.InvalidArgument)
                {
                    ResponseMapper.MapFail(success, "ALTERR_REST_167");
                    return success;
                }
                
                ResponseMapper.MapFail(success, "ALTERR_REST_141", unRegisterFromMspResult.ReturnResult);

                return success;
            }
            catch (AuthenticationException ex)
            {
                // An AuthenticationException raised by any step above is reported as 136, kept
                // apart from 137 for every other exception; the specific catch has to precede the
                // general one to be reachable.
                Tracing.Tracer.Error("Call failed", ex, this, nameof(UnregisterFromMsp));
                ResponseMapper.MapFail(success, "ALTERR_REST_136", ex);
                return success;
            }
            catch (Exception ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(UnregisterFromMsp));
                ResponseMapper.MapFail(success, "ALTERR_REST_137", ex);
                return success;
            }
        }

        public BaseResponse GetMspStatus(string sessionToken, PortalAuthenticationData portalAuthenticationData)
        {
            ServiceReturn getMspStatusResult;
            var success = new BaseResponse();

            try
            {
                getMspStatusResult = null;

                var connection = GetConnectionFromSessionToken(sessionToken);

                MspStatus mspStatus = null;

                // Success or failure comes only from the ServiceReturn handed back by
                // MspGetStatus.
                this.proxy.OpenConnection(connection,
                    delegate (IAgentService serviceProxy)
                    {
                        getMspStatusResult = serviceProxy.MspGetStatus(sessionToken, out var localMspStatus);
                        mspStatus = localMspStatus;
                    });

                if (getMspStatusResult.ReturnResult == ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(success);
                    return success;
                }

                // Non-success results share code 141 with UnregisterFromMsp, with the agent's
                // result attached.
                ResponseMapper.MapFail(success, "ALTERR_REST_141", getMspStatusResult.ReturnResult);

                return success;
            }
            catch (AuthenticationException ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(GetMspStatus));
                ResponseMapper.MapFail(success, "ALTERR_REST_136", ex);
                return success;
            }
            catch (Exception ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(GetMspStatus));
                ResponseMapper.MapFail(success, "ALTERR_REST_137", ex);
                return success;
            }
        }

        /// <summary>
        /// Follows the same shape as the MSP calls above but reports under its own codes: 138 for a
        /// non-success result, 139 for authentication failures and 140 for anything else.
        /// </summary>
        public BaseResponse SendInfrastructureToMsp(string sessionToken)
        {
            ServiceReturn result;
            var success = new BaseResponse();

            try
            {
                result = null;

                var connection = GetConnectionFromSessionToken(sessionToken);

                this.proxy.OpenConnection(connection,
                    delegate (IAgentService serviceProxy)
                    {
                        result = serviceProxy.MspSendInfrastructureAsync(sessionToken);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(success);
                    return success;
                }

                ResponseMapper.MapFail(success, "ALTERR_REST_138", result.ReturnResult);

                return success;
            }
            catch (AuthenticationException ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(SendInfrastructureToMsp));
                ResponseMapper.MapFail(success, "ALTERR_REST_139", ex);
                return success;
            }
            catch (Exception ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(SendInfrastructureToMsp));
                ResponseMapper.MapFail(success, "ALTERR_REST_140", ex);
                return success;
            }
        }

        /// <summary>
        /// A null or empty retentionPolicyId returns every policy; otherwise only the policy with
        /// that exact Id is returned, or 177 if none matches. VM references are filled after
        /// filtering, and each policy is matched against the VM list on its own, so a filtered
        /// policy gets the same VMs it would get in the full list.
        /// </summary>
        public RetentionPolicyResponse GetRetentionPolicies(string sessionToken, string retentionPolicyId)
        {
            var success = new RetentionPolicyResponse();

            try
            {
                var connection = GetConnectionFromSessionToken(sessionToken);

                var allPolicies = new List<RetentionPolicy>();

                // The list allocated above is replaced by the out argument.
                var getAllPoliciesResult = GetAllRetentionPoliciesWithoutVms(sessionToken, connection, out allPolicies);

                if (getAllPoliciesResult.ReturnResult != ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(success, "ALTERR_REST_173");
                    return success;
                }

                if (!string.IsNullOrEmpty(retentionPolicyId))
                {
                    allPolicies = allPolicies.Where(policy => policy.Id == retentionPolicyId).ToList();

                    if (allPolicies.Count == 0)
                    {
                        ResponseMapper.MapFail(success, "ALTERR_REST_177");
                        return success;
                    }
                }

                // Appends matching VM Ids to each policy in allPolicies in place; if the VM query
                // fails, no policy is returned and the response carries 015.
                if (MappingRetentionPoliciesWithVms(sessionToken, connection, allPolicies).ReturnResult != ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(success, "ALTERR_REST_015");
                    return success;
                }

                success.RetentionPolicies = allPolicies;

                ResponseMapper.MapSuccess(success);

                return success;
            }
            catch (AuthenticationException ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(GetRetentionPolicies));
                ResponseMapper.MapFail(success, "ALTERR_REST_074", ex);
                return success;
            }
            catch(Exception ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(GetRetentionPolicies));
                ResponseMapper.MapFail(success, "ALTERR_REST_174", ex);
                return success;
            }
        }

        /// <summary>
        /// Loads all policies, rejects unknown or undeletable ones, and moves the VMs of the
        /// deleted policy onto the never-delete policy of the same tier. It then sends those
        /// updates together with the deleted policy in a single UpsertRetentionPolicy call.
        /// </summary>
        public SimpleResponse DeleteRetentionPolicy(string sessionToken, string retentionPolicyId,
            SecurityChallengeCredentials securityChallengeCredentials)
        {
            var response = new SimpleResponse();

            try
            {
                // Argument exceptions land in the general catch and are reported as 182 with the
                // exception attached.
                if (string.IsNullOrEmpty(retentionPolicyId))
                {
                    throw new ArgumentNullException(nameof(retentionPolicyId));
                }

                if (securityChallengeCredentials == null)
                {
                    throw new ArgumentNullException(nameof(securityChallengeCredentials));
                }

                var connection = GetConnectionFromSessionToken(sessionToken);

                var allPolicies = new List<RetentionPolicy>();

                var getAllPoliciesResult = GetAllRetentionPoliciesWithoutVms(sessionToken, connection, out allPolicies);

                if (getAllPoliciesResult.ReturnResult != ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_173");
                    return response;
                }

                var deletePolicy = allPolicies.Where(policy => policy.Id == retentionPolicyId).FirstOrDefault();

                if (deletePolicy == null)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_177");
                    return response;
                }

                // MoveVmsToNeverDelete only targets policies with CanDelete false, and such
                // policies are rejected here, so the source and target of the move are always
                // different policies.
                if (!deletePolicy.CanDelete)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_180");
                    return response;
                }

                // Mapping first makes the target policy list its own current VMs, so the move
                // below appends the deleted policy's VMs to an already complete list.
                if (MappingRetentionPoliciesWithVms(sessionToken, connection, allPolicies).ReturnResult != ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_015");
                    return response;
                }

                // A failed move throws DataException, which the general catch reports as 182
                // rather than 015.
                var retentionPolicyUpdates = MoveVmsToNeverDelete(sessionToken, connection, deletePolicy, allPolicies);

                // No policy is added; the deleted policy is converted to its agent form and passed
                // as the removal alongside the VM updates.
                response = UpsertRetentionPolicy(sessionToken, connection, retentionPolicyUpdates, null,
                      RetentionPolicyMapper.ToAgentRetentionPolicy(deletePolicy), securityChallengeCredentials);

                if (response.Success)
                {
                    response.Data = retentionPolicyId;
                }

                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(DeleteRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_074", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(DeleteRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_182", ex);
                return response;
            }
        }

        public SimpleResponse CreateRetentionPolicy(string sessionToken,
            RetentionPolicyData newPolicyData)
        {
            var response = new SimpleResponse();

            try
            {
                // May rewrite the GFS fields of newPolicyData before it is mapped below; any
                // exception it throws is reported as 176.
                ValidateParameters(newPolicyData);

                var connection = GetConnectionFromSessionToken(sessionToken);

                var allPolicies = new List<RetentionPolicy>();

                var getAllPoliciesResult = GetAllRetentionPoliciesWithoutVms(sessionToken, connection, out allPolicies);

                if (getAllPoliciesResult.ReturnResult != ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_173");
                    return response;
                }

                var addedPolicy = RetentionPolicyMapper.ToAgentRetentionPolicy(newPolicyData);

                // The duplicate check sees the mapped policy before it has an Id; a match yields
                // 175 and nothing is written.
                if (RetentionPolicyAlreadyExists(allPolicies, addedPolicy))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_175");
                    return response;
                }
                    
                // A fresh GUID string becomes the policy Id and is returned in Data only when the
                // upsert succeeds.
                addedPolicy.Id = Guid.NewGuid().ToString();

                response = UpsertRetentionPolicy(sessionToken, connection, null, addedPolicy, null, newPolicyData.SecurityChallengeCredentials);

                if (response.Success)
                {
                    response.Data = addedPolicy.Id;
                }

                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(CreateRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_074", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(CreateRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_176", ex);
                return response;
            }
        }

        public SimpleResponse AssignVmToRetentionPolicy(string sessionToken, string lannotoVirtualMachineId, 
            string retentionPolicyId, SecurityChallengeCredentials securityChallengeCredentials)
        {
            var response = new SimpleResponse();

            try
            {
                if (string.IsNullOrEmpty(lannotoVirtualMachineId))
                {
                    throw new ArgumentNullException(nameof(lannotoVirtualMachineId));
                }

                if (string.IsNullOrEmpty(retentionPolicyId))
                {
                    throw new ArgumentNullException(nameof(retentionPolicyId));
                }

                if (securityChallengeCredentials == null)
                {
                    throw new ArgumentNullException(nameof(securityChallengeCredentials));
                }

                var connection = GetConnectionFromSessionToken(sessionToken);

                // Reuses the public GetRetentionPolicies, which catches its own exceptions, so
                // failures there, including authentication ones (074), arrive as its error code
                // and are copied into this response. The list it returns already has VM references
                // filled.
                var getAllPoliciesResult = GetRetentionPolicies(sessionToken, null);

                if (!getAllPoliciesResult.Success)
                {
                    ResponseMapper.MapFail(response, getAllPoliciesResult.ErrorCode);
                    return response;
                }

                var allPolicies = getAllPoliciesResult.RetentionPolicies;

                var assignedPolicy = allPolicies.Where(p => p.Id == retentionPolicyId).FirstOrDefault();

                if (assignedPolicy == null)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_177");
                    return response;
                }

                // A VM held by any immutable policy may only be assigned to a primary policy. For
                // example, if vm1 sits in an immutable policy, assigning it to a secondary policy
                // fails with 186, while a non-immutable primary target passes on to the next
                // checks.
                if (!assignedPolicy.IsPrimary && allPolicies.Any(rp => rp.IsImmutable && 
                    rp.LannotoVirtualMachineRefs.Any(vm => vm == lannotoVirtualMachineId)))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_186");
                    return response;
                }

                // An immutable policy never accepts new VMs (187); this is checked after the VM's
                // own immutability check above.
                if (assignedPolicy.IsImmutable)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_187");
                    return response;
                }

                // Assigning a VM to the policy it already belongs to fails with 178 instead of
                // sending an update.
                if (assignedPolicy.LannotoVirtualMachineRefs.Exists(vms => vms == lannotoVirtualMachineId))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_178");
                    return response;
                }

                // The target's reference list is replaced by just this VM, so
                // UpdateRetentionPolicyPerVm sees only the VM being assigned, not the ones already
                // in the policy.
                assignedPolicy.LannotoVirtualMachineRefs = new List<string>() { lannotoVirtualMachineId };

                var updatedPolicy = UpdateRetentionPolicyPerVm(assignedPolicy, allPolicies);

                // Only the update list is sent; no policy is added or deleted.
                response = UpsertRetentionPolicy(sessionToken, connection, updatedPolicy, null, null, securityChallengeCredentials);

                if (response.Success)
                {
                    response.Data = assignedPolicy.Id;
                }

                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(AssignVmToRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_074", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracing.Tracer.Error("Call failed", ex, this, nameof(AssignVmToRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_179", ex);
                return response;
            }
        }

        /// <summary>
        /// Fetches the agent's VM configuration list with a short timeout and, only on Success,
        /// appends matching VM Ids to every policy. The ServiceReturn is returned so callers choose
        /// their own error code.
        /// </summary>
        private ServiceReturn MappingRetentionPoliciesWithVms(string sessionToken,
            AgentConnectionDetails connection, List<RetentionPolicy> allPolicies)
        {
            var summaryList = new List<VirtualMachineBase>();
            ServiceReturn serviceReturn = null;

            this.proxy.OpenConnection(
               connection,
               delegate (IAgentService serviceProxy)
               {
                   serviceReturn = serviceProxy.LannotoVmGetConfigList(sessionToken, out var localSummaryList);

                   // A null list from the agent leaves the empty list in place, so mapping then
                   // adds nothing.
                   if(localSummaryList != null)
                   {
                       summaryList = localSummaryList;
                   }
               },
               null,
               ServiceTimeoutType.Short,
               false
           );

            if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
            {
                foreach(var retentionPolicy in allPolicies)
                {
                    var policy = retentionPolicy;

                    // Each policy is passed as both source and destination, so it collects the VMs
                    // that match its own settings.
                    MapVmsToPolicy(summaryList, policy, retentionPolicy);
                }
            }

            return serviceReturn;
        }

        /// <summary>
        /// A non-primary policy matches VMs whose SecondaryRetentionDays equals its RetentionDays.
        /// A primary policy matches VMs with equal RetentionDays, and, unless those days are 0,
        /// also equal GFS policy (compared as int), weekly, monthly and yearly values. For example,
        /// a primary policy with 30 days matches a VM with 30 days only if all four GFS values
        /// agree, while one with 0 days matches every VM with 0 days.
        /// </summary>
        private void MapVmsToPolicy(IEnumerable<VirtualMachineBase> summaryList, RetentionPolicy fromRetentionPolicy, RetentionPolicy toRetentionPolicy)
        {
            var filteredList = (!fromRetentionPolicy.IsPrimary) ? summaryList.Where(x => x.BackupSettings.SecondaryRetentionDays
                == fromRetentionPolicy.RetentionDays).Select(x => x.ID).ToList() : summaryList.Where(x =>
                x.BackupSettings.RetentionDays == fromRetentionPolicy.RetentionDays &&
                (x.BackupSettings.RetentionDays == 0 || ((int)x.BackupSettings.GfsArchivalPolicy == fromRetentionPolicy.GfsArchivalPolicy &&
                x.BackupSettings.GfsArchiveWeekly == fromRetentionPolicy.GfsArchiveWeekly && x.BackupSettings.GfsArchiveMonthly == fromRetentionPolicy.GfsArchiveMonthly && x.BackupSettings.GfsArchiveYearly == fromRetentionPolicy.GfsArchiveYearly)))
                .Select(x => x.ID);

            // Ids are appended, not replaced, so mapping the same policy twice lists its VMs
            // twice.
            if (filteredList.Any())
            {
                toRetentionPolicy.LannotoVirtualMachineRefs.AddRange(filteredList);
            }
        }

        /// <summary>
        /// Picks the first policy on the same tier (primary or not) with RetentionDays 0 and
        /// CanDelete false, moves onto it the VMs whose settings match moveFromPolicy, and returns
        /// the updates built from that target.
        /// </summary>
        private List<RetentionPolicyUpdate> MoveVmsToNeverDelete(string sessionToken,
            AgentConnectionDetails connection, RetentionPolicy moveFromPolicy, List<RetentionPolicy> allPolicies)
        {
            // Move to never delete policy the ones with 0 as retention
            var moveToPolicy = allPolicies.Where(policy => policy.IsPrimary == moveFromPolicy.IsPrimary &&
                policy.RetentionDays == 0 && !policy.CanDelete).FirstOrDefault();

            // Adds to the target's references the VMs whose settings match the source policy; the
            // target keeps the VMs it already listed.
            var result = MoveVmsFromPolicyToAnother(sessionToken, connection, moveFromPolicy, moveToPolicy);

            if(result.ReturnResult != ServiceReturnResult.Success)
            {
                // The error code travels as the exception message to the caller's general catch.
                throw new DataException("ALTERR_REST_015");
            };

            return UpdateRetentionPolicyPerVm(moveToPolicy, allPolicies);
        }

        /// <summary>
        /// Queries the VM configuration list again rather than reusing the earlier mapping, then
        /// adds the VMs matching fromRetentionPolicy's settings to toRetentionPolicy.
        /// </summary>
        private ServiceReturn MoveVmsFromPolicyToAnother(string sessionToken, AgentConnectionDetails connection, RetentionPolicy fromRetentionPolicy, RetentionPolicy toRetentionPolicy)
        {
            var summaryList = new List<VirtualMachineBase>();
            ServiceReturn serviceReturn = null;

            this.proxy.OpenConnection(
               connection,
               delegate (IAgentService serviceProxy)
               {
                   serviceReturn = serviceProxy.LannotoVmGetConfigList(sessionToken, out var localSummaryList);

                   if (localSummaryList != null)
                   {
                        summaryList = localSummaryList;
                   }
               },
               null,
               ServiceTimeoutType.Short,
               false
           );

            if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
            {
                MapVmsToPolicy(summaryList, fromRetentionPolicy, toRetentionPolicy);
            }

            return serviceReturn;
        }

        /// <summary>
        /// Checks a new policy request in order: GFS policy, then retention days, then credentials.
        /// Each failure throws, and it fills in GFS values when GFS is disabled by writing straight
        /// into the caller's object.
        /// </summary>
        private void ValidateParameters(RetentionPolicyData newPolicyData)
        {
            if (string.IsNullOrEmpty(newPolicyData.GfsArchivalPolicy))
            {
                throw new ArgumentNullException(nameof(newPolicyData.GfsArchivalPolicy));
            }

            // With GFS disabled, weekly, monthly and yearly are overwritten with 12, 12 and 2,
            // whatever the client sent, so the mapped policy always carries these values.
            if (Utilities.ToEnum<GfsArchivalPolicy>(newPolicyData.GfsArchivalPolicy) == GfsArchivalPolicy.Disabled)
            {
                newPolicyData.GfsArchiveWeekly = "12";
                newPolicyData.GfsArchiveMonthly = "12";
                newPolicyData.GfsArchiveYearly = "2";
            }
            else
            {
                // Enabled GFS is accepted only on primary policies; the NotSupportedException is
                // reported by the caller as 176.
                if (!newPolicyData.IsPrimary)
                {
                    throw new NotSupportedException("GFS is not supported on offsite locations.");
                }

                ParseAndValidateGfsValues(newPolicyData.GfsArchiveWeekly, newPolicyData.GfsArchiveMonthly, newPolicyData.GfsArchiveYearly);
            }

            if (string.IsNullOrEmpty(newPolicyData.RetentionDays))
            {
                throw new ArgumentNullException(nameof(newPolicyData.RetentionDays));
            }

            // Retention days must parse to a value from 0 to int.MaxValue; 0 is accepted, and for
            // primary policies a value of 0 makes VM matching ignore GFS settings.
            ParseAndValidateBetween(nameof(newPolicyData.RetentionDays),  newPolicyData.RetentionDays, 0, int.MaxValue);

            // Credentials are checked last, after the GFS fields may already have been rewritten.
            if (newPolicyData.SecurityChallengeCredentials == null)
            {
                throw new ArgumentNullException(nameof(newPolicyData.SecurityChallengeCredentials));
            }
        }
    }
}
