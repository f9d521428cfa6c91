/*
 * Creates retention policies and assigns single virtual machines to them through the agent
 * service, and also reports the protocol version. Creation validates and normalises the request,
 * loads every policy, rejects one whose settings match an existing policy, gives it a new Guid and
 * upserts it. Assignment loads the policies with their machine references, enforces the
 * immutability rules, and sends a per-machine update that carries both the primary and the
 * secondary retention for that machine. The helpers work out which machines belong to a policy by
 * matching each machine's backup settings against the policy values, not by a stored link.
 * Endpoint failures become error codes in a SimpleResponse, with a separate code for
 * AuthenticationException.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Web.Http;
using Dto = Lannoto.Contracts.Dto;
using RetentionPolicy = Lannoto.Contracts.Data.Config.RetentionPolicy;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    public partial class RestController : BaseController
    {
        /// <summary>
        /// Exceptions thrown by ValidateParameters (ArgumentNullException, NotSupportedException,
        /// InvalidCastException, ArgumentOutOfRangeException) reach the general catch and come back
        /// as ALTERR_REST_176. Only AuthenticationException maps to ALTERR_REST_074.
        /// </summary>
        [Route("retention/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse CreateRetentionPolicy(string sessionToken, [FromBody] RetentionPolicyData newPolicyData)
        {

            var response = new SimpleResponse();
            try
            {
                // Runs before the mapping below because it can overwrite the request's GFS counts.
                // The duplicate check and the stored policy must both see those normalised values.
                ValidateParameters(newPolicyData);
                var allPolicies = new List<Dto.Rest.RetentionPolicy>();
                // The ref list is replaced with the mapped agent policies. Here it is only used
                // for the duplicate comparison, so machine references are not needed.
                var processPolicies = GetAllRetentionPoliciesWithoutVms(sessionToken, ref allPolicies);

                if (processPolicies.ReturnResult != ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_173");
                    return response;
                }

                var retentionPolicyToCreate = RetentionPolicyMapper.ToAgentRetentionPolicy(newPolicyData);
                // Two policies count as duplicates when retention days, GFS mode, weekly, monthly
                // and yearly counts and the primary flag are all equal.
                if (this.RetentionPolicyAlreadyExists(allPolicies, retentionPolicyToCreate))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_175");
                    return response;
                }

                // The id is assigned only after the duplicate check passes. On success it is
                // returned in Data, which gives callers the retentionPolicyId that the assignment
                // route expects.
                retentionPolicyToCreate.Id = Guid.NewGuid().ToString();
                // The new policy is sent as the only item to upsert. UpsertRetentionPolicy turns
                // the null update and delete arguments into empty lists.
                response = this.UpsertRetentionPolicy(sessionToken, null, retentionPolicyToCreate, null, newPolicyData.SecurityChallengeCredentials);
                if (response.Success)
                {
                    response.Data = retentionPolicyToCreate.Id;
                }
                return response;
                
            }
            catch(AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this, nameof(CreateRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_074", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, nameof(CreateRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_176", ex);
                return response;
            }

        }

        /// <summary>
        /// Assignment does not edit the policy itself. It sends an update that sets this machine's
        /// retention values so that they match the target policy.
        /// </summary>
        [Route("retention/{sessionToken}/{lannotoVirtualMachineId}/{retentionPolicyId}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse AssignVmToRetentionPolicy(string sessionToken, string lannotoVirtualMachineId, string retentionPolicyId, [FromBody] SecurityChallengeCredentials securityChallengeCredentials)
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

                // The checks below rely on each returned policy's LannotoVirtualMachineRefs to see
                // where the machine currently sits.
                var allPoliciesResponse = GetRetentionPolicies(sessionToken, null);

                if (!allPoliciesResponse.Success)
                {
                    ResponseMapper.MapFail(response, allPoliciesResponse.ErrorCode);
                    return response;
                }

                var allPolicies = allPoliciesResponse.RetentionPolicies;
                var newRetentionPolicy = allPolicies.Where(p => p.Id == retentionPolicyId).FirstOrDefault();
                if (newRetentionPolicy == null)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_177");
                    return response;
                }

                // A machine listed in any immutable policy cannot be moved to a non-primary
                // policy. For example, if "vm1" is in an immutable primary policy, assigning it to
                // a secondary policy fails with 186, while assigning it to another primary policy
                // passes this check.
                if (!newRetentionPolicy.IsPrimary && allPolicies.Any(rp => rp.IsImmutable && rp.LannotoVirtualMachineRefs.Any(vm => vm == lannotoVirtualMachineId)))
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_186");
                    return response;
                }

                // An immutable target policy never accepts a machine, whatever tier it is on.
                if (newRetentionPolicy.IsImmutable)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_187");
                    return response;
                }
                // A machine that is already listed on the target policy is rejected rather than
                // sent again.
                if (newRetentionPolicy.LannotoVirtualMachineRefs.Exists(vms => vms == lannotoVirtualMachineId))
                {
                    // Duplicated policy
                    ResponseMapper.MapFail(response, "ALTERR_REST_178");
                    return response;
                }

                // The in-memory refs are narrowed to just this machine, so
                // UpdateRetentionPolicyPerVm builds exactly one update entry. Machines already on
                // the policy are not resent.
                newRetentionPolicy.LannotoVirtualMachineRefs = new List<string> {lannotoVirtualMachineId} ;

                // allPolicies still lists the machine under its current policies. The update
                // builder needs that to find the machine's retention on the other tier.
                var retentionPoliciesWithUpdate = this.UpdateRetentionPolicyPerVm(newRetentionPolicy, allPolicies);
                response = this.UpsertRetentionPolicy(sessionToken, retentionPoliciesWithUpdate, null, null, securityChallengeCredentials);
                if (response.Success)
                {
                    response.Data = newRetentionPolicy.Id;
                }
                return response;

            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this, nameof(AssignVmToRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_074", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, nameof(AssignVmToRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_179", ex);
                return response;
            }

        }

        /// <summary>
        /// Fetches the machine list once, then fills each policy's own refs with the machines whose
        /// settings match it. Source and target are the same policy here.
        /// </summary>
        private void MappingRetentionPoliciesWithVms(List<Dto.Rest.RetentionPolicy> allPolicies)
        {
            var allVms = agentService.GetVirtualMachine();
            foreach (var policy in allPolicies)
            {
                this.MapVmsToPolicy(allVms, policy, policy);
            }
        }

        /// <summary>
        /// Secondary policies match machines on SecondaryRetentionDays alone. Primary policies
        /// match on RetentionDays and, unless those days are 0, on all four GFS fields. For
        /// example, a machine with RetentionDays 0 matches a primary 0-day policy whatever GFS
        /// values either side holds.
        /// </summary>
        private void MapVmsToPolicy(IEnumerable<VirtualMachineBase> summaryList, Dto.Rest.RetentionPolicy fromRetentionPolicy, Dto.Rest.RetentionPolicy toRetentionPolicy)
        {
            IEnumerable<string> vmIds;
            if (!fromRetentionPolicy.IsPrimary)
            {

                var vmsOnPolicy = summaryList.Where(x => x.BackupSettings.SecondaryRetentionDays == fromRetentionPolicy.RetentionDays).Select(x => x.ID).ToList();
                vmIds = vmsOnPolicy;
            }
            else
            {
                // This query is lazy, so the filter runs once for Any and again for AddRange.
                vmIds = summaryList.Where(x =>
                    x.BackupSettings.RetentionDays == fromRetentionPolicy.RetentionDays &&
                    (
                        x.BackupSettings.RetentionDays == 0 ||
                        (
                            (int)x.BackupSettings.GfsArchivalPolicy == fromRetentionPolicy.GfsArchivalPolicy &&
                            x.BackupSettings.GfsArchiveWeekly == fromRetentionPolicy.GfsArchiveWeekly &&
                            x.BackupSettings.GfsArchiveMonthly == fromRetentionPolicy.GfsArchiveMonthly &&
                            x.BackupSettings.GfsArchiveYearly == fromRetentionPolicy.GfsArchiveYearly
                        )
                    )
                ).Select(x => x.ID);
            }

            // Matches are appended to the refs the target policy already has; existing refs are
            // not cleared.
            if (vmIds.Any())
            {
                toRetentionPolicy.LannotoVirtualMachineRefs.AddRange(vmIds);
            }
        }

        /// <summary>
        /// Picks the first non-deletable 0-day policy on the same tier as the source. It copies the
        /// source's matching machines into that policy and then builds one update for every machine
        /// now listed on it.
        /// </summary>
        private List<RetentionPolicyUpdate> MoveVmsToNeverDelete(Dto.Rest.RetentionPolicy moveFromPolicy, List<Dto.Rest.RetentionPolicy> allPolicies)
        {
            var deletePolicy = allPolicies
                .Where( 
                    policy => 
                            policy.IsPrimary == moveFromPolicy.IsPrimary && 
                            policy.RetentionDays == 0 &&
                            !policy.CanDelete
                ).FirstOrDefault();

            this.MoveVmsFromPolicyToAnother(moveFromPolicy, deletePolicy);
            var policyUpdate = this.UpdateRetentionPolicyPerVm(deletePolicy, allPolicies);
            return policyUpdate;
        }

        /// <summary>
        /// Reads the machine list from the agent service again on every call.
        /// </summary>
        private void MoveVmsFromPolicyToAnother(Dto.Rest.RetentionPolicy fromRetentionPolicy, Dto.Rest.RetentionPolicy toRetentionPolicy)
        {
            var summaryList = agentService.GetVirtualMachine();
            this.MapVmsToPolicy(summaryList, fromRetentionPolicy, toRetentionPolicy);
        }


        /// <summary>
        /// When GFS is disabled, the counts are forced to 12 weekly, 12 monthly and 2 yearly,
        /// whatever the caller sent. Disabled policies with the same days and tier therefore
        /// compare equal in the duplicate check. Enabled GFS is accepted only for primary policies
        /// and must then pass the ratio checks.
        /// </summary>
        private void ValidateParameters(RetentionPolicyData newPolicyData)
        {
            if (string.IsNullOrEmpty(newPolicyData.GfsArchivalPolicy))
            {
                throw new ArgumentNullException(nameof(newPolicyData.GfsArchivalPolicy));
            }

            if (Utilities.ToEnum<GfsArchivalPolicy>(newPolicyData.GfsArchivalPolicy) == GfsArchivalPolicy.Disabled)
            {
                newPolicyData.GfsArchiveWeekly = "12";
                newPolicyData.GfsArchiveMonthly = "12";
                newPolicyData.GfsArchiveYearly = "2";
            }
            else
            {
                if (!newPolicyData.IsPrimary)
                {
                    throw new NotSupportedException("GFS is not supported on offsite locations.");
                }
                this.ParseAndValidateGfsValues(newPolicyData.GfsArchiveWeekly, newPolicyData.GfsArchiveMonthly, newPolicyData.GfsArchiveYearly);
            }

            if (string.IsNullOrEmpty(newPolicyData.RetentionDays))
            {
                throw new ArgumentNullException(nameof(newPolicyData.RetentionDays));
            }
            // Retention days must be present and are checked against the bounds 0 and
            // int.MaxValue.
            this.ParseAndValidateBetween(nameof(newPolicyData.RetentionDays), newPolicyData.RetentionDays, 0, int.MaxValue);

            // Credentials are checked last, after the GFS and day values.
            if (newPolicyData.SecurityChallengeCredentials == null)
            {
                throw new ArgumentNullException(nameof(newPolicyData.SecurityChallengeCredentials));
            }
        }
        /// <summary>
        /// Requires all three counts to be present and integer. It then checks that months do not
        /// exceed years × 12 and weeks do not exceed months × 4, collecting both messages into one
        /// exception. For example, weekly 60, monthly 30, yearly 2: 30 &gt; 24 suggests at least
        /// round(2.5) = 3 years, and 60 ≤ 120 passes.
        /// </summary>
        private void ParseAndValidateGfsValues(string GfsArchiveWeekly, string GfsArchiveMonthly, string GfsArchiveYearly)
        {
            if (string.IsNullOrEmpty(GfsArchiveWeekly))
            {
                throw new ArgumentNullException(nameof(GfsArchiveWeekly));
            }
            if (string.IsNullOrEmpty(GfsArchiveMonthly))
            {
                throw new ArgumentNullException(nameof(GfsArchiveMonthly));
            }
            if (string.IsNullOrEmpty(GfsArchiveYearly))
            {
                throw new ArgumentNullException(nameof(GfsArchiveYearly));
            }
            
            // The exception message is the raw text that failed to parse.
            if (!int.TryParse(GfsArchiveWeekly, out var weekValue))
            {
                throw new InvalidCastException(GfsArchiveWeekly);
            }

            if (!int.TryParse(GfsArchiveMonthly, out var monthValue))
            {
                throw new InvalidCastException(GfsArchiveMonthly);
            }

            if (!int.TryParse(GfsArchiveYearly, out var yearValue))
            {
                throw new InvalidCastException(GfsArchiveYearly);
            }

            // Stays null when both ratio checks pass. The += below also works when only the week
            // check fails, because a null string concatenates as empty.
            string validationMessage = null;
            if (monthValue > yearValue * 12)
            {
                var monthToYearReference = yearValue * 12;
                // MidpointRounding.AwayFromZero turns 2.5 into 3 rather than 2, so the suggested
                // minimum is never rounded down at a half.
                var yearFromMonth = Math.Round(Convert.ToDouble(monthValue) / 12, 0, MidpointRounding.AwayFromZero);
                validationMessage = string.Format($"Please reduce the value of months to less than '{monthToYearReference}' or increase the value of years to a minimum of '{yearFromMonth}' years.") + Environment.NewLine;
            }

            if (weekValue > monthValue * 4)
            {
                var weekToMonthReference = monthValue * 4;
                // For example, weekly 50 with monthly 12 exceeds 48, and the message suggests at
                // least round(12.5) = 13 months.
                var monthFromWeek = Math.Round(Convert.ToDouble(weekValue) / 4, 0, MidpointRounding.AwayFromZero);
                validationMessage += string.Format($"Please reduce the value of weeks to less than '{weekToMonthReference}' or increase the value of months to a minimum of '{monthFromWeek}' months. ")
                                        + "Please ensure that the value of weeks is not larger than the value of months." + Environment.NewLine;
            }

            if (validationMessage != null)
            {
                throw new ArgumentOutOfRangeException("Gfs values", validationMessage);
            }

        }

        /// <summary>
        /// Returns the service result so the caller can check it; the mapped list is handed back
        /// through the ref parameter.
        /// </summary>
        private ServiceReturn GetAllRetentionPoliciesWithoutVms(string sessionToken, ref List<Dto.Rest.RetentionPolicy> retentionPolicies)
        {
            var serviceResponse = this.agentService.ConfigGetAllAvailableRetentionPolicies(sessionToken, out var allAgentPolicies);
            retentionPolicies = RetentionPolicyMapper.ToRestRetentionPolicyList(allAgentPolicies);
            return serviceResponse;
        }

        /// <summary>
        /// The REST policy stores the GFS mode as an int and the agent policy as an enum, so the
        /// enum is cast before comparing.
        /// </summary>
        private bool RetentionPolicyAlreadyExists(List<Dto.Rest.RetentionPolicy> allPolicies, RetentionPolicy policy)
        {
            return allPolicies.Any(p => p.RetentionDays == policy.RetentionDays && p.GfsArchivalPolicy == (int)policy.GfsArchivalPolicy && p.GfsArchiveWeekly == policy.GfsArchiveWeekly && p.GfsArchiveMonthly == policy.GfsArchiveMonthly && p.GfsArchiveYearly == policy.GfsArchiveYearly && p.IsPrimary == policy.IsPrimary);
        }

        /// <summary>
        /// Null arguments become empty lists, so the agent service always receives three lists. The
        /// single upsert or delete policy is wrapped in a one-item list, and the credentials are
        /// mapped to the service type.
        /// </summary>
        private SimpleResponse UpsertRetentionPolicy(string sessionToken, List<RetentionPolicyUpdate> retentionPoliciesUpdate,RetentionPolicy retentionPolicyToUpsert, RetentionPolicy retentionPolicyToDelete, SecurityChallengeCredentials securityChallengeCredentials)
        {
            retentionPoliciesUpdate = retentionPoliciesUpdate ?? new List<RetentionPolicyUpdate>();
            var retentionPoliciesToUpsert = retentionPolicyToUpsert != null? new List<RetentionPolicy> {retentionPolicyToUpsert}: new List<RetentionPolicy>();
            var retentionPoliciesTodelete = retentionPolicyToDelete != null? new List<RetentionPolicy> {retentionPolicyToDelete}: new List<RetentionPolicy>();

            var response = new SimpleResponse();
            try
            {
                
                var serviceResult = this.agentService.ConfigUpdateRetentionPolicies(sessionToken, retentionPoliciesUpdate, retentionPoliciesToUpsert, retentionPoliciesTodelete, SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(securityChallengeCredentials), out _, false, false);
                if (serviceResult.ReturnResult != ServiceReturnResult.Success)
                {
                    // A non-success service result becomes ALTERR_REST_181 with that result
                    // attached.
                    ResponseMapper.MapFail(response, "ALTERR_REST_181", serviceResult.ReturnResult);
                    return response;
                }
                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this, nameof(UpsertRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_074", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, nameof(UpsertRetentionPolicy));
                ResponseMapper.MapFail(response, "ALTERR_REST_181", ex);
                return response;
            }
        }

        /// <summary>
        /// Builds one update per referenced machine, and each update carries both tiers. A primary
        /// target supplies its days and GFS values, plus the machine's current secondary days. A
        /// secondary target supplies its days as SecondaryRetentionDays, while the primary days and
        /// GFS values come from the machine's current primary policy.
        /// </summary>
        private List<RetentionPolicyUpdate> UpdateRetentionPolicyPerVm(Dto.Rest.RetentionPolicy newRetentionPolicy, List<Dto.Rest.RetentionPolicy> allRetentionPolicies)
        {
            var retentionPolicyUpdateList = new List<RetentionPolicyUpdate>();
            var gfsArchivalPolicy = (GfsArchivalPolicy)(newRetentionPolicy.GfsArchivalPolicy);
            var gfsArchiveWeekly = newRetentionPolicy.GfsArchiveWeekly;
            var gfsArchiveMonthly = newRetentionPolicy.GfsArchiveMonthly;
            var gfsArchiveYearly = newRetentionPolicy.GfsArchiveYearly;

            foreach (var vmId in newRetentionPolicy.LannotoVirtualMachineRefs)
            {
                int otherRetention;
                int retentionToUpdate;
                if (newRetentionPolicy.IsPrimary)
                {
                    retentionToUpdate = newRetentionPolicy.RetentionDays;
                    // A primary target keeps the machine's existing secondary retention, taken
                    // from the secondary policy that lists the machine.
                    otherRetention = this.GetRetentionPolicyByVmId(allRetentionPolicies, vmId, false).RetentionDays;
                }
                else
                {
                    otherRetention = newRetentionPolicy.RetentionDays;
                    var primaryRetention = this.GetRetentionPolicyByVmId(allRetentionPolicies, vmId, true);
                    retentionToUpdate = primaryRetention.RetentionDays;
                    // In the secondary branch the GFS variables are overwritten on each pass, so
                    // every entry carries that machine's own primary GFS. For example, a machine
                    // in a 30-day primary policy assigned to a 90-day secondary policy gets
                    // RetentionDays 30, its primary GFS values and SecondaryRetentionDays 90.
                    gfsArchivalPolicy = (GfsArchivalPolicy)primaryRetention.GfsArchivalPolicy;
                    gfsArchiveWeekly = primaryRetention.GfsArchiveWeekly;
                    gfsArchiveMonthly = primaryRetention.GfsArchiveMonthly;
                    gfsArchiveYearly = primaryRetention.GfsArchiveYearly;
                }

                var policyUpdate = new RetentionPolicyUpdate
                {
                    RetentionDays = retentionToUpdate,
                    GfsArchivalPolicy = gfsArchivalPolicy,
                    GfsArchiveWeekly = gfsArchiveWeekly,
                    GfsArchiveMonthly = gfsArchiveMonthly,
                    GfsArchiveYearly = gfsArchiveYearly,
                    SecondaryRetentionDays = otherRetention,
                    VirtualMachineDbIds = new List<string> { vmId }
                };
                retentionPolicyUpdateList.Add(policyUpdate);
            }
            return retentionPolicyUpdateList;
        }

        /// <summary>
        /// Returns the first policy on the requested tier whose refs contain the machine, or null
        /// when there is none.
        /// </summary>
        private Dto.Rest.RetentionPolicy GetRetentionPolicyByVmId(List<Dto.Rest.RetentionPolicy> allPolicies, string vmId, bool isPrimary)
        {
            return allPolicies.Where(
                policy => policy.IsPrimary == isPrimary && policy.LannotoVirtualMachineRefs.Contains(vmId)
                ).FirstOrDefault();
        }

        /// <summary>
        /// Unlike the retention endpoints, this route has no JsonWebToken attribute and takes no
        /// session token.
        /// </summary>
        [Route("protocol/version")]
        [HttpGet]
        public SimpleResponse GetProtocolVersion()
        {
            var response = new SimpleResponse();
            try
            {
                // Returns the controller's ProtocolVersion in Data and marks the response as
                // successful.
                response.Data = ProtocolVersion;
                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, nameof(GetProtocolVersion));
                ResponseMapper.MapFail(response, "ALTERR_REST_052", ex);
                return response;
            }
        }
    }
}
