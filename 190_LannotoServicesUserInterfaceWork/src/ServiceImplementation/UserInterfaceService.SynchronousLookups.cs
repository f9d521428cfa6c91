/*
 * UserInterfaceService answers several synchronous UI requests by calling the agent service
 * through this.proxy.OpenConnection with Session.Instance.AgentServiceConnectionDetails, capturing
 * the agent's results from inside the callback into locals. Each method follows the same shape:
 * trace, call the agent, check the ServiceReturnResult, then return ResponseMapper.MapFail with a
 * method-specific error code or MapSuccess, usually carrying a Newtonsoft JSON string. Exceptions
 * raised inside each try block are traced and turned into a failed response with that method's
 * code. The retention policy method makes two agent calls in order, and the sharing method chains
 * a lookup into a share request.
 */
namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.ServiceModel;
  using Lannoto.Base;
  using Lannoto.Common.Encryption;
  using Lannoto.Common.Error;
  using Lannoto.Common.Tracing;
  using Lannoto.Contracts;
  using Lannoto.Contracts.Data;
  using Lannoto.Contracts.Data.Config;
  using Lannoto.Contracts.Data.DriveSharing;
  using Lannoto.Contracts.Data.HostManagement;
  using Lannoto.Contracts.Data.Services;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Contracts.Interfaces.Proxy;
  using Lannoto.Contracts.Mappers;
  using Lannoto.Resources.Strings;
  using Lannoto.Services.Agent.Interface;
  using Lannoto.Services.UserInterface.Interface;
  using Lannoto.Services.UserInterface.Interface.Dto;
  using Lannoto.Services.UserInterface.Worker.Helpers;
  using Lannoto.Services.UserInterface.Worker.Mappers;
  using Lannoto.Vmb.SharedContracts.Data.Config;
  using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
  using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
  using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
  using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;


  public partial class UserInterfaceService : IUserInterfaceService
  {
    #region IUserInterfaceProduct Run Synchronously
    /// <summary>
    /// Shares a local backup location in two agent calls: a lookup with credentials, then a share
    /// request built from the location's path, credentials and domain.
    /// </summary>
    public SimpleResponse ShareBackupLocation(string backupLocationId)
    {
      try
      {
        // An empty or whitespace id is only traced here; execution continues and the agent lookup
        // below still runs with that id.
        if (string.IsNullOrWhiteSpace(backupLocationId))
        {
          this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "The Backup Location Id is Empty");
        }

        // These locals are captured by the lambdas passed to OpenConnection, so the values
        // assigned in the callbacks are the ones read after each call returns.
        var backupLocationResponse = new ServiceReturn();
        var shareResponse = new ServiceReturn<ShareDetails>();
        VmbBackupLocationBase backupLocation = null;

        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Retrieve Backup Location: " + backupLocationId);

        // The agent fills backupLocation through the out parameter; the captured local can be used
        // as the out target because the lambda closes over it.
        this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, service => backupLocationResponse = service.GetBackupLocationWithCredentials(backupLocationId, out backupLocation));

        // A failed lookup returns code 455 with the agent's own result and passes the agent
        // response, logger and method name along to the mapper.
        if (backupLocationResponse.ReturnResult != ServiceReturnResult.Success)
        {
          this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Retrieve Backup Location: " + backupLocationId);
          return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_455", backupLocationResponse.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name, backupLocationResponse);
        }

        // A successful result with no location object is still treated as a failure, reported as a
        // plain Failed result.
        if (backupLocation == null)
        {
          this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "The Retrieved Backup Location is Empty: " + backupLocationId);
          return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_455", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
        }

        // Only LocalBackupLocation can be shared; any other subtype of VmbBackupLocationBase ends
        // here with code 455.
        if (!(backupLocation is LocalBackupLocation))
        {
          this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "The Retrieved Backup Location is Not a Local Location: " + backupLocationId);
          return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_455", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
        }

        // The type check above guarantees this cast succeeds.
        var localLocation = (LocalBackupLocation)backupLocation;
        if (localLocation == null)
        {
          this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "The Casted Backup Location is Empty: " + backupLocationId);
          return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_455", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
        }

        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Share Backup Location: " + backupLocationId);

        // Second agent call; the credentials and domain come from the lookup, which is why the
        // lookup asked for credentials.
        this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, service => shareResponse = service.ShareBackupLocation(localLocation.Path, localLocation.Credentials, localLocation.Domain));

        // Success carries an empty payload, so the caller relies only on the success flag.
        if (shareResponse.ReturnResult == ServiceReturnResult.Success)
        {
          this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "The Backup Location: " + backupLocationId + ", was shared successfully.");
          return ResponseMapper.MapSuccess(string.Empty);
        }

        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Share Backup Location: " + backupLocationId);
        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_455", backupLocationResponse.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name, backupLocationResponse);
      }
      catch (Exception ex)
      {
        // Every path in this method, including exceptions, reports the same error code 455.
        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_455", ServiceReturnResult.Failed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
      }
    }
    #endregion

    #region IUserInterfaceSandboxRestore Run Synchronously
    /// <summary>
    /// Gets the available S3 regions.
    /// Returns a failed response if the backup location type is empty or invalid.
    /// </summary>
    /// <param name="backupLocationType">The name of the S3 backup location type.</param>
    /// <returns>A simple, non serialized response wrapper.</returns>
    public SimpleResponse GetS3Regions(string backupLocationType)
    {
      // Empty input, an unparseable type and an agent failure all report code 498, so the caller
      // cannot tell them apart by code.
      try
      {
        // Check for bad input
        if (string.IsNullOrWhiteSpace(backupLocationType))
        {
          this.logProvider.Trace(
            this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
            "The Backup Location Type is Empty");
          return ResponseMapper.MapFail(
            "ALTERR_USERINTERFACESERVICE_498",
            ServiceReturnResult.Failed,
            ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error);
        }

        // Enum.TryParse without ignoreCase matches member names case-sensitively and also accepts
        // numeric strings; here it serves as input validation before the agent is called.
        if (!Enum.TryParse(backupLocationType, out S3BackupLocation.S3BackupLocationType s3BackupLocationType))
        {
          this.logProvider.Trace(
            this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
            "Invalid value for backupLocationType specified.");
          return ResponseMapper.MapFail(
            "ALTERR_USERINTERFACESERVICE_498",
            ServiceReturnResult.Failed,
            ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error);
        }

        // Get Regions list
        Dictionary<string, string> regions = null;
        // Regions are copied into a list of pairs so the JSON becomes an array of Key/Value
        // objects, e.g. a dictionary {"a":"b"} serializes as [{"Key":"a","Value":"b"}].
        var returnedRegions = new List<KeyValuePair<string, string>>();

        ServiceReturn s3RegionsResult = null;

        // The agent returns the region dictionary through the out parameter, captured by the
        // lambda.
        this.proxy.OpenConnection(
          Session.Instance.AgentServiceConnectionDetails,
          service => s3RegionsResult = service.GetS3BackupLocationRegions(out regions));

        // Regions are copied only on success; on failure the list stays empty and the failure
        // branch below is returned anyway.
        if (s3RegionsResult.ReturnResult == ServiceReturnResult.Success)
        {
          returnedRegions.AddRange(regions);
        }

        return s3RegionsResult.ReturnResult != ServiceReturnResult.Success
          ? ResponseMapper.MapFail(
            "ALTERR_USERINTERFACESERVICE_498",
            s3RegionsResult.ReturnResult,
            ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error,
            string.Empty,
            this.logProvider,
            MethodBase.GetCurrentMethod().Name,
            s3RegionsResult)
          : ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(returnedRegions));
      }
      catch (Exception ex)
      {
        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
        return ResponseMapper.MapFail(
          "ALTERR_USERINTERFACESERVICE_498",
          ServiceReturnResult.Failed,
          ErrorDisplayType.PageAlert,
          ErrorMessageSeverity.Error);
      }
    }
    #endregion

    #region IUserInterfaceReplication Run Synchronously
    /// <summary>
    /// Gets a list of servers, other than existing ones.
    /// Available only for server locations.
    /// </summary>
    /// <param name="requestHostType">The numeric host type to query for.</param>
    /// <param name="backupLocationBrief">The server backup location to check.</param>
    /// <returns>SimpleReponse</returns>
    public SimpleResponse GetServerReplicationHosts(int requestHostType, BackupLocationBrief backupLocationBrief)
    {
      // Asks the agent for the status of a server backup location and the replication hosts of the
      // requested type, returning both mapped into one JSON object.
      try
      {
        // Any int converts to HostType? without a range check; the value is passed through to the
        // agent unchanged.
        var eHostType = (HostType?)requestHostType;
        ServiceReturn<ReplicationHostList> replicationHostsResult = null;

        // The "as" cast yields null when the mapped brief is not a ServerBackupLocation, and that
        // null is what the agent receives.
        VmbBackupLocationBase serverLocation = BackupLocationMapper.MapBackupLocation(backupLocationBrief) as ServerBackupLocation;
        ReplicationBackupLocationStatus serverLocationStatus = null;

        // The agent gets an empty user name, a two-second TimeSpan and the host type, returns the
        // status directly and the host list through the out parameter; the long timeout applies to
        // the whole connection.
        this.proxy.OpenConnection(
        Session.Instance.AgentServiceConnectionDetails,
        service => serverLocationStatus = service.GetReplicationServerLocationStatus(
                                            string.Empty, // We dont use a username now
                                            serverLocation,
                                            TimeSpan.FromSeconds(2),
                                            eHostType,
                                            out replicationHostsResult),
                                            durationType: ServiceTimeoutType.Long); //We reach out to another server/cloud, so giving it more time to check

        // Success is decided by a non-null status, not by a ServiceReturnResult; the host data
        // from replicationHostsResult is mapped together with the status.
        if (serverLocationStatus != null)
        {
          return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(BackupLocationMapper.MapStatus(serverLocationStatus, replicationHostsResult.ReturnData)));
        }
        return ResponseMapper.MapFail(
        "ALTERR_USERINTERFACESERVICE_492",
        ServiceReturnResult.Failed,
        ErrorDisplayType.PageAlert,
        ErrorMessageSeverity.Error);
      }
      catch (Exception ex)
      {
        // Exceptions and a null status both report code 492.
        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
        return ResponseMapper.MapFail(
          "ALTERR_USERINTERFACESERVICE_492",
          ServiceReturnResult.Failed,
          ErrorDisplayType.PageAlert,
          ErrorMessageSeverity.Error);
      }
    }
    #endregion

    #region IUserInterfaceRetentionPolicy Run Synchronously
    /// <summary>
    /// Retrieves all retention polices in the system.
    /// </summary>
    /// <returns>Response containing a serialized version of the retention policy list.</returns>
    public SimpleResponse GetAllAvailableRetentionPolicies()
    {
      // Builds every retention policy brief with its backed-up VMs attached, in two agent calls:
      // policies first, then all backed-up VMs.
      try
      {
        var allPolicies = new List<RetentionPolicyBrief>();
        List<RetentionPolicy> policies = null;
        ServiceReturn retentionPolicyReturnResult = null;
        // The policy list comes back through the out parameter of the first agent call.
        this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, service => retentionPolicyReturnResult = service.GetAllAvailableRetentionPolicies(out policies));
        // Failure to read policies returns code 169 before any VM lookup; the serialized policies
        // go into the mapper's string argument.
        if (retentionPolicyReturnResult.ReturnResult != ServiceReturnResult.Success)
        {
          return ResponseMapper.MapFail(
            "ALTERR_USERINTERFACESERVICE_169",
            retentionPolicyReturnResult.ReturnResult,
            ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error,
            Newtonsoft.Json.JsonConvert.SerializeObject(policies),
            this.logProvider,
            MethodBase.GetCurrentMethod().Name,
            retentionPolicyReturnResult);
        }

        // Each agent policy becomes one brief; later steps add VMs into these same brief objects.
        allPolicies.AddRange(from policy in policies select RetentionMapper.Map(policy));
        var summaryList = new List<SummaryVirtualMachineBrief>();
        var summaryHostList = new List<SummaryHostBrief>();

        // Get a list of all VMs per retention policy and populate in the brief. This data is used to populate the grid and also the dropdowns on relevant pages.
        IEnumerable<VirtualMachineSummary> vmSummaries = new List<VirtualMachineSummary>();
        // Second agent call; its outcome does not stop the method.
        ServiceReturn vmsResult = null;
        this.proxy.OpenConnection(
          Session.Instance.AgentServiceConnectionDetails,
          service => vmsResult = service.RetrieveAllBackedUpVirtualMachines(out vmSummaries));

        // If the VM call fails, summaryList stays empty and the policies are still returned, just
        // with no VMs added.
        if (vmsResult.ReturnResult == ServiceReturnResult.Success)
        {
          // Builds one host entry per distinct HostId, using the first VM seen for that host; e.g.
          // VMs on hosts A, A, B give two host entries.
          foreach (VirtualMachineSummary virtualMachineSummary in vmSummaries)
          {
            if (!summaryHostList.Any(i => i.Id == virtualMachineSummary.HostId))
            {
              summaryHostList.Add(VirtualMachineSummaryMapper.MapHost(virtualMachineSummary, null));
            }
          }

          // Sorting hosts first makes summaryList come out grouped by host in sorted host order.
          summaryHostList = HostMapper.Sort(summaryHostList);

          // Group the VMs by host and sort them in the host by the name of the VM
          foreach (SummaryHostBrief host in summaryHostList)
          {
            // The id is copied into a local so the Where lambda reads this iteration's host.
            string hostId = host.Id;
            // Within each host group, VMs keep the order the agent returned them in.
            summaryList.AddRange(vmSummaries.Where(i => i.HostId == hostId).Select(model => VirtualMachineSummaryMapper.MapVirtualMachine(model)));
          }
        }

        // Populate the list of VMs here...
        foreach (RetentionPolicyBrief brief in allPolicies)
        {
          // Primary policies list only VMs whose check box is displayed; other policies take every
          // VM assigned to them by RetentionPolicyId.
          IEnumerable<SummaryVirtualMachineBrief> bvmsForRetentionPolicy = brief.IsPrimary
            ? summaryList.Where(i => i.RetentionPolicyId == brief.Id && i.IsCheckBoxDisplayed)
            : summaryList.Where(i => i.RetentionPolicyId == brief.Id);

          // Materializes the filtered query once so the Any check and the ordering below do not
          // enumerate the Where twice.
          IList<SummaryVirtualMachineBrief> sortedBvmsForRetentionPolicy = bvmsForRetentionPolicy as IList<SummaryVirtualMachineBrief> ?? bvmsForRetentionPolicy.ToList();

          if (sortedBvmsForRetentionPolicy.Any())
          {
            // VMs are ordered by name inside each policy, so the host grouping of summaryList is
            // not kept here; e.g. VMs "b" on host A and "a" on host B end up as "a", "b".
            brief.VirtualMachines.AddRange(sortedBvmsForRetentionPolicy.OrderBy(i => i.Name));
          }
        }

        // The briefs, now holding their VM lists, are serialized as a single JSON array.
        return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(allPolicies));
      }
      catch (Exception ex)
      {
        // Exceptions report code 170, distinct from code 169 used when the agent fails to return
        // policies.
        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
        return ResponseMapper.MapFail(
          "ALTERR_USERINTERFACESERVICE_170",
          ServiceReturnResult.Failed,
          ErrorDisplayType.PageAlert,
          ErrorMessageSeverity.Error);
      }
    }
    #endregion
  }
}
