/*
 * Exposes Web API actions under api/retention that list retention policies with their matched
 * virtual machines and save changes to policies and VM assignments through the agent service. The
 * listing action loads saved policies and VM summaries, orders the VMs by sorted host, and
 * attaches to each policy every VM whose primary or secondary retention settings match it. The
 * main save action sorts request briefs into update and unassign lists, creates stub VM records
 * for VMs without an id, and groups VMs with identical resulting retention and GFS values into
 * shared update batches. It saves the stubs first and sends the policy update only after that
 * succeeds. Each action is marked JsonWebToken(true), and any exception is traced and turned into
 * a generic MapFail error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

using Newtonsoft.Json;

using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Common;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Cdp;

namespace Lannoto.Services.Agent.Worker.Controllers;

/// <summary>
/// Each action route below is appended to this prefix, for example
/// api/retention/GetAllAvailableRetentionPolicies.
/// </summary>
[RoutePrefix("api/retention")]
public class BackupRetentionController : BaseController
{
    /// <summary>
    /// All reads and writes in this controller go through this agent service.
    /// </summary>
    private readonly IAgentService agentService;
    private readonly IConfig config;

    public BackupRetentionController(IAgentService agentService, IConfig config)
    {
        this.agentService = agentService;
        this.config = config;
    }

    /// <summary>
    /// Returns the saved policies as serialized briefs, each carrying the VMs whose settings match
    /// it.
    /// </summary>
    [JsonWebToken(true)]
    [Route("GetAllAvailableRetentionPolicies")]
    [HttpGet]
    public IHttpActionResult GetAllAvailableRetentionPolicies()
    {
        try
        {
            var retentionPolicyBriefs = new List<RetentionPolicyBrief>();
            // Add all saved retention policies
            List<RetentionPolicy> retentionPolicies;
            // The list of saved policies comes back through the out parameter, and the return
            // value carries only the status.
            var result = this.agentService.ConfigGetAllAvailableRetentionPolicies(string.Empty, out retentionPolicies);

            if (result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
            {
                // The serialized policy list from the failed call is passed to the error result as
                // its parameter.
                return this.MapFail("ALTERR_USERINTERFACESERVICE_169", result.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(retentionPolicies));
            }
            retentionPolicyBriefs.AddRange(retentionPolicies.Select(RetentionMapper.Map));

            // Get all VM's, grouped by their host
            var retentionPolicyBriefsVirtualMachines = new List<SummaryVirtualMachineBrief>();
            var summaryHostBriefs = new List<SummaryHostBrief>();
            var virtualMachineSummaries = agentService.GetVirtualMachineSummary(null);

            // Get all virtual machine hosts
            foreach (var virtualMachineSummary in virtualMachineSummaries)
            {
                // Check if this host already exists, otherwise create and add it
                if (!summaryHostBriefs.Any(x => x.Id == virtualMachineSummary.HostId))
                {
                    // A host brief is built from the first VM summary seen with that HostId. Later
                    // summaries on the same host are skipped, so each host appears once.
                    summaryHostBriefs.Add(VirtualMachineSummaryMapper.MapHost(virtualMachineSummary, null));
                }
            }

            // Sort the hosts
            summaryHostBriefs = HostMapper.Sort(summaryHostBriefs);

            // Appending VMs host by host in sorted host order gives a flat VM list grouped by
            // host, with each host's VMs kept in their summary order.
            foreach (var summaryHostBrief in summaryHostBriefs)
            {
                var summaryHostBriefId = summaryHostBrief.Id;

                retentionPolicyBriefsVirtualMachines.AddRange(virtualMachineSummaries
                    .Where(x => x.HostId == summaryHostBriefId)
                    .Select((virtualMachine) =>
                        VirtualMachineSummaryMapper.MapVirtualMachine(virtualMachine)));
            }

            // Check which VM's should be mapped to which policy
            foreach (var retentionPolicyBrief in retentionPolicyBriefs)
            {
                var brief = retentionPolicyBrief;
                // A primary policy matches a VM with equal RetentionDays, provided the VM has 0
                // days, or all four GFS values are equal, or the policy's four GFS values are all
                // zero. Example: a 14-day policy with no GFS takes every 14-day VM, while a 14-day
                // policy with weekly 4 takes only VMs with identical GFS values. A secondary
                // policy needs equal secondary days and immutability, and an immutable one also
                // needs its pool id to equal one of the VM's offsite pool ids. One VM can match
                // several policies.
                var mappedVms = retentionPolicyBrief.IsPrimary
                    ? retentionPolicyBriefsVirtualMachines.Where(x => x.RetentionDays == brief.RetentionDays &&
                                                                       (x.RetentionDays == 0 || ((x.GfsArchivalPolicy == brief.GfsArchivalPolicy &&
                                                                                                 x.GfsArchiveWeekly == brief.GfsArchiveWeekly &&
                                                                                                 x.GfsArchiveMonthly == brief.GfsArchiveMonthly &&
                                                                                                 x.GfsArchiveYearly == brief.GfsArchiveYearly) ||
                                                                                                 (brief.GfsArchivalPolicy == 0 &&
                                                                                                 brief.GfsArchiveWeekly == 0 &&
                                                                                                 brief.GfsArchiveMonthly == 0 &&
                                                                                                 brief.GfsArchiveYearly == 0)))) // Match GFS settings only if the policy has any
                    : retentionPolicyBriefsVirtualMachines.Where(x => x.SecondaryRetentionDays == brief.RetentionDays && x.SecondaryRetentionIsImmutable == brief.IsImmutable && (!x.SecondaryRetentionIsImmutable || string.Equals(x.FirstOffsiteLocationPoolId, brief.BackupLocationPoolId) || string.Equals(x.SecondOffsiteLocationPoolId, brief.BackupLocationPoolId)));

                // The lazy query is materialized once so that Any and OrderBy do not each run the
                // filter again.
                IList<SummaryVirtualMachineBrief> mappedVmsList = mappedVms as IList<SummaryVirtualMachineBrief> ?? mappedVms.ToList();
                if (mappedVmsList.Any())
                {
                    // Within each policy, the VMs are listed by name.
                    retentionPolicyBrief.VirtualMachines.AddRange(mappedVmsList.OrderBy(x => x.VirtualMachineName));
                }
            }

            // Order the saved retention policies by retention days
            retentionPolicies = retentionPolicies
                .OrderBy(x => x.RetentionDays)
                .ToList();

            // The briefs are serialized in the order the service returned the policies, with their
            // VM lists attached.
            return this.MapSuccess(JsonConvert.SerializeObject(retentionPolicyBriefs));
        }

        catch (Exception e)
        {
            // The exception is traced at Info level, and the caller receives only the generic code
            // 170 with an empty parameter.
            Tracer.Info(string.Empty, e, this, "GetAllAvailableRetentionPolicies");
            return this.MapFail("ALTERR_USERINTERFACESERVICE_170", Contracts.Data.Services.ServiceReturnResult.Error, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
        }
    }

    /// <summary>
    /// Saves policy edits, unassignments and VM assignments in two steps: first it creates stub
    /// VMs, then it updates the policies.
    /// </summary>
    [JsonWebToken(true)]
    [Route("UpsertNewRetentionPolicies")]
    [HttpPost]
    public IHttpActionResult UpsertNewRetentionPolicies([FromBody]UpdateRetentionPoliciesRequestBrief updateRetentionPoliciesRequestBrief)
    {
        try
        {
            // Holds the stub VM records to create, at most one per distinct system id and host id
            // pair.
            var vms = new List<VirtualMachineDei>();

            var policiesToBeUpdated = new List<RetentionPolicy>();
            var policiesToBeUnassigned = new List<RetentionPolicy>();
            // Holds one brief per distinct system id and host id pair, namely the first occurrence
            // in request order. Later policies mutate this same object.
            var assignVms = new List<SummaryVirtualMachineBrief>();
            // Update batches, each holding the VMs that share one combination of primary days,
            // secondary days and the four GFS values.
            var resyncVirtualMachines = new List<RetentionPolicyUpdate>();

            foreach (var retentionPolicyBrief in updateRetentionPoliciesRequestBrief.RetentionPolicyBriefs)
            {
                /* Create or update retention policies */
                var retentionPolicy = RetentionMapper.Map(retentionPolicyBrief);
                // Unassignment takes precedence over editing. A brief marked for both goes only to
                // the unassign list, and the continue below skips its VMs.
                if (retentionPolicyBrief.MarkedForEdit && !retentionPolicyBrief.MarkedForUnassignment)
                {
                    policiesToBeUpdated.Add(retentionPolicy);
                }

                if (retentionPolicyBrief.MarkedForUnassignment)
                {
                    policiesToBeUnassigned.Add(retentionPolicy);
                    continue;
                }

                /* Create new VM stubs if necessary */
                foreach (var virtualMachine in retentionPolicyBrief.VirtualMachines)
                {
                    string vmId = null;
                    // A stub is made only for a VM without an id that has no stub yet for the same
                    // system id and host. A second policy listing that VM gets no new stub, so its
                    // id is filled in from assignVms further down.
                    if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId) && !vms.Any(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId))
                    {
                        // Save a VM stub for vms assigned, or else the migration will fail
                        vmId = Guid.NewGuid().ToString();
                        // The new GUID is written to the stub and to the request VM, so the id
                        // lookup over request briefs later can find this VM.
                        var virtualMachineStub = VirtualMachineMapper.GetStub(virtualMachine);
                        virtualMachineStub.VirtualMachineId = vmId;
                        virtualMachine.VirtualMachineId = vmId;
                        vms.Add(virtualMachineStub);
                    }

                    /* Add assigned VMs to a list so GFS settings can be updated later if another policy gets applied on the same VMs */
                    if (!assignVms.Any(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId))
                    {
                        if (!string.IsNullOrEmpty(vmId) && string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                        {
                            virtualMachine.VirtualMachineId = vmId;
                        }

                        // The stored reference is the request object itself, so any id set on it
                        // stays visible to the lookups that follow.
                        assignVms.Add(virtualMachine);
                    }
                    else
                    {
                        // Update the GFS settings of a VM that is already assigned
                        var vm = assignVms.First(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId); // contains stub if necessary
                        // Only primary policies overwrite the GFS values. When several primary
                        // policies list the same VM, the last one in request order leaves its
                        // values here.
                        if (retentionPolicyBrief.IsPrimary)
                        {
                            vm.GfsArchivalPolicy = retentionPolicyBrief.GfsArchivalPolicy;
                            vm.GfsArchiveWeekly = retentionPolicyBrief.GfsArchiveWeekly;
                            vm.GfsArchiveMonthly = retentionPolicyBrief.GfsArchiveMonthly;
                            vm.GfsArchiveYearly = retentionPolicyBrief.GfsArchiveYearly;
                        }
                        if (string.IsNullOrWhiteSpace(virtualMachine.VirtualMachineId))
                        {
                            // Copies the known id, including a stub GUID, onto this duplicate
                            // entry so it also matches the id-based policy lookup below.
                            virtualMachine.VirtualMachineId = vm.VirtualMachineId;
                        }
                    }
                }
            }

            foreach (var virtualMachine in assignVms)
            {
                // Finds the request briefs that list this VM by case-insensitive id. Briefs marked
                // for unassignment are included, because the filter runs over the whole request
                // list.
                var mappedPolicies = updateRetentionPoliciesRequestBrief.RetentionPolicyBriefs
                    .Where(x => x.VirtualMachines.Any(y => !string.IsNullOrWhiteSpace(y.VirtualMachineId) && y.VirtualMachineId.Equals(virtualMachine.VirtualMachineId, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                // The first matching primary and secondary briefs in request order are used.
                // Without them, the values fall back to the VM brief's own settings.
                var mappedPrimaryPolicies = mappedPolicies.Where(x => x.IsPrimary).FirstOrDefault();
                var mappedSecondaryPolicies = mappedPolicies.Where(x => !x.IsPrimary).FirstOrDefault();

                // Example: a VM with 7 primary days that appears only in a 30-day secondary policy
                // gets primary 7, taken from the VM, and secondary 30.
                var primaryRetentionDays = mappedPrimaryPolicies == null ? virtualMachine.RetentionDays : mappedPrimaryPolicies.RetentionDays;
                var gfsArchivalPolicyToSave = mappedPrimaryPolicies == null ? virtualMachine.GfsArchivalPolicy : mappedPrimaryPolicies.GfsArchivalPolicy;
                var gfsArchiveWeeklyToSave = mappedPrimaryPolicies == null ? virtualMachine.GfsArchiveWeekly : mappedPrimaryPolicies.GfsArchiveWeekly;
                var gfsArchiveMonthlyToSave = mappedPrimaryPolicies == null ? virtualMachine.GfsArchiveMonthly : mappedPrimaryPolicies.GfsArchiveMonthly;
                var gfsArchiveYearlyToSave = mappedPrimaryPolicies == null ? virtualMachine.GfsArchiveYearly : mappedPrimaryPolicies.GfsArchiveYearly;
                var secondaryRetentionDays = mappedSecondaryPolicies == null ? virtualMachine.SecondaryRetentionDays : mappedSecondaryPolicies.RetentionDays;

                // A new batch starts only when no existing batch has all six values equal, so each
                // combination has exactly one batch.
                if (!resyncVirtualMachines.Any(x => x.RetentionDays == primaryRetentionDays &&
                                                    x.SecondaryRetentionDays == secondaryRetentionDays &&
                                                    (int)x.GfsArchivalPolicy == gfsArchivalPolicyToSave &&
                                                    x.GfsArchiveWeekly == gfsArchiveWeeklyToSave &&
                                                    x.GfsArchiveMonthly == gfsArchiveMonthlyToSave &&
                                                    x.GfsArchiveYearly == gfsArchiveYearlyToSave))
                {
                    resyncVirtualMachines.Add(new RetentionPolicyUpdate
                    {
                        VirtualMachineDbIds = new List<string> { virtualMachine.VirtualMachineId },
                        RetentionDays = primaryRetentionDays,
                        SecondaryRetentionDays = secondaryRetentionDays,
                        GfsArchivalPolicy = (GfsArchivalPolicy)gfsArchivalPolicyToSave,
                        GfsArchiveWeekly = gfsArchiveWeeklyToSave,
                        GfsArchiveMonthly = gfsArchiveMonthlyToSave,
                        GfsArchiveYearly = gfsArchiveYearlyToSave
                    });
                }
				else
				{
					// Match policies if the RD and GFS settings already exist
					foreach (var policyChange in resyncVirtualMachines)
					{
						// Because the combinations are unique, exactly one batch matches here and
						// receives this VM id.
						if (policyChange.RetentionDays == primaryRetentionDays &&
							policyChange.SecondaryRetentionDays == secondaryRetentionDays &&
							(int)policyChange.GfsArchivalPolicy == gfsArchivalPolicyToSave &&
							policyChange.GfsArchiveWeekly == gfsArchiveWeeklyToSave &&
							policyChange.GfsArchiveMonthly == gfsArchiveMonthlyToSave &&
							policyChange.GfsArchiveYearly == gfsArchiveYearlyToSave)
						{
							policyChange.VirtualMachineDbIds.Add(virtualMachine.VirtualMachineId);
						}
					}
				}
            }

            // The result starts as Success so the policy update still runs when no stubs need
            // saving.
            var result = new Contracts.Data.Services.ServiceReturn(Contracts.Data.Services.ServiceReturnResult.Success);
            Contracts.Data.Services.ServiceReturn resultTwo = null;
            var oops = false;
            /* Save the VM stubs */
            if (vms.Any())
            {
                IEnumerable<KeyValuePair<string, Vmb.SharedContracts.Data.Config.HostVmIdentifier>> unused;
                // The host and VM id pairs returned through the out parameter are discarded.
                result = this.agentService.ConfigCreateVirtualMachines(vms, false, out unused);
                if (result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // Report a migration failure with its parameter
                    if (result.ReturnMessage.Items.Any(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")))
                    {
                        return this.MapFail("ALTERR_MIGRATION_001", result.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, result.ReturnMessage.Items.First(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")).ErrorParameters[0]);
                    }
                }
            }

            if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
            {
                // The update runs only after any stubs were saved, so the stub ids in the batches
                // exist beforehand. The resync flag returned through the out parameter is ignored.
                resultTwo = this.agentService.ConfigUpdateRetentionPolicies(string.Empty, resyncVirtualMachines, policiesToBeUpdated, policiesToBeUnassigned, SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(updateRetentionPoliciesRequestBrief.SecurityChallengeCredentials), out var unusedTaskWasResynced, false, false);
            }
            else
            {
                oops = true;
            }

            if (oops)
            {
                // Stub creation failed for a reason other than the migration error.
                return this.MapFail("ALTERR_USERINTERFACESERVICE_171", result.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(string.Empty));
            }

			if (resultTwo.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
			{
				// The stubs were saved or not needed, but the policy update itself failed.
				return this.MapFail("ALTERR_USERINTERFACESERVICE_172", resultTwo.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(string.Empty));
			}

            // Returns "true" when stub VMs were created in this call, and an empty string
            // otherwise.
            return this.MapSuccess(vms.Count > 0 ? "true" : string.Empty);
        }
        catch (Exception e)
        {
            Tracer.Info(string.Empty, e, this, "UpsertNewRetentionPolicies");
            return this.MapFail("ALTERR_USERINTERFACESERVICE_173", Contracts.Data.Services.ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
        }
    }

    /// <summary>
    /// Maps the brief to a policy and back, and returns the brief produced by that round trip.
    /// Nothing is saved.
    /// </summary>
    [JsonWebToken(true)]
    [Route("MapBackupRetentionPolicy")]
    [HttpPost]
    public IHttpActionResult MapBackupRetentionPolicy([FromBody] RetentionPolicyBrief retentionPolicyBrief)
    {
        try
        {
            // Any mapping exception is caught below and reported as code 453.
            var retentionPolicy = RetentionMapper.Map(retentionPolicyBrief);
            var retentionPolicyBriefResult = RetentionMapper.Map(retentionPolicy);

            return this.MapSuccess(JsonConvert.SerializeObject(retentionPolicyBriefResult));
        }
        catch (Exception e)
        {
            Tracer.Info(string.Empty, e, this, "MapBackupRetentionPolicy");
            return this.MapFail("ALTERR_USERINTERFACESERVICE_453", Contracts.Data.Services.ServiceReturnResult.Error, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
        }
    }

    /// <summary>
    /// Sends the whole request to the agent's auto-config upsert. This action does no stub creation
    /// or batching of its own.
    /// </summary>
    [JsonWebToken(true)]
    [Route("UpsertNewRetentionPoliciesAutoConfig")]
    [HttpPost]
    public IHttpActionResult UpsertNewRetentionPoliciesAutoConfig([FromBody] UpdateRetentionPoliciesRequestBrief updateRetentionPoliciesRequestBrief)
    {
        try
        {
            var result = new Contracts.Data.Services.ServiceReturn(Contracts.Data.Services.ServiceReturnResult.Success);
            Contracts.Data.Services.ServiceReturn resultTwo = null;

            if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
            {
                // The resync flag returned through the out parameter is ignored.
                resultTwo = this.agentService.UpsertRetentionPoliciesAutoConfig(updateRetentionPoliciesRequestBrief, out var unusedTaskWasResynced, false, true);
            }

            if (resultTwo.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
            {
                // A failed auto-config upsert reports the same code 172 as the manual update path.
                return this.MapFail("ALTERR_USERINTERFACESERVICE_172", resultTwo.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(string.Empty));
            }

            return this.MapSuccess(string.Empty);
        }
        catch (Exception e)
        {
            // The exception is traced, and the caller receives the same generic code 173 as the
            // manual save action.
            Tracer.Info(string.Empty, e, this, "UpsertNewRetentionPoliciesAutoConfig");
            return this.MapFail("ALTERR_USERINTERFACESERVICE_173", Contracts.Data.Services.ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
        }
    }
}
