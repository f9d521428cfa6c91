/*
 * Converts backup-location records between the agent's configuration model and the REST DTO, and
 * implements REST operations that forward each request to the agent. Each RestService operation
 * turns request strings into query parameters or arguments, runs one or more agent calls inside
 * providerFactory.AgentServiceProxyFactory.UseProxy, and copies the outputs into locals that the
 * lambda captures. The response is built only after UseProxy returns, and its success flag comes
 * from the ServiceReturn.ReturnResult values gathered inside the lambda. History operations also
 * filter, page and map each archived job through JobMapper. The two mapper overloads work in
 * opposite directions: each switches on LocationType and casts to the matching concrete location
 * class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Base.Drives;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Services.Rest.Library.Interface.Responses;


namespace Lannoto.Services.Rest.Library.Mappers
{
    using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
    using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;

    /// <summary>
    /// Two-way mapping between the configuration BackupLocation hierarchy and the flat REST
    /// BackupLocation DTO, whose optional fields are filled only for the location type that uses
    /// them.
    /// </summary>
    public static class BackupLocationMapper
    {
        /// <summary>
        /// Fills the fields every type shares first, then adds the type-specific fields through a
        /// cast that relies on LocationType matching the runtime class of backupLocation.
        /// </summary>
        public static Lannoto.Contracts.Dto.Rest.BackupLocation Map(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, bool isPrimary)
        {
            var locationType = backupLocation.LocationType;
            // IsOffsiteBackupLocation is just the inverse of the caller's isPrimary flag; nothing
            // in the location object itself is consulted for it.
            var configBackupLocation = new Lannoto.Contracts.Dto.Rest.BackupLocation
            {
                BackupLocationId = backupLocation.ID,
                LocationType = locationType.ToString(),
                Priority = backupLocation.Priority,
                IsOffsiteBackupLocation = !isPrimary
            };

            // A LocationType with no case here returns a DTO that holds only the shared fields set
            // above.
            switch (locationType)
            {
                case LocationType.LocalDisk:
                    var localBackupLocation = (LocalBackupLocation) backupLocation;
                    configBackupLocation.LocationPath = localBackupLocation.ToString();
                    configBackupLocation.Size = localBackupLocation.Size;
                    configBackupLocation.VolumeSerialNumber = localBackupLocation.VolumeSerialNumber;
                    // A local disk with no ConnectedToHost leaves ConnectedToHostName unset rather
                    // than failing.
                    if (localBackupLocation.ConnectedToHost != null)
                        configBackupLocation.ConnectedToHostName = localBackupLocation.ConnectedToHost.HostName;
                    break;
                case LocationType.LocalNetwork:
                    var networkLocation = (NetworkBackupLocation) backupLocation;
                    configBackupLocation.LocationPath = networkLocation.UncPath;
                    break;
                // The server address is written to both LocationPath and
                // LannotoOffsiteServerAddress, so readers of either field see the same value.
                case LocationType.LannotoOffsiteServer:
                    var lannotoOffsiteServerLocation = (ServerBackupLocation) backupLocation;
                    configBackupLocation.LocationPath = lannotoOffsiteServerLocation.ServerAddress;
                    configBackupLocation.LannotoOffsiteServerAddress = lannotoOffsiteServerLocation.ServerAddress;
                    configBackupLocation.LannotoOffsiteServerControlPort = lannotoOffsiteServerLocation.ControlPort;
                    configBackupLocation.LannotoOffsiteServerDataPort = lannotoOffsiteServerLocation.DataPort;
                    break;
                case LocationType.S3:
                    var s3Location = (S3BackupLocation)backupLocation;
                    configBackupLocation.S3BackupLocationType = s3Location.S3Type;
                    configBackupLocation.S3Region = s3Location.Region;
                    configBackupLocation.S3BucketName = s3Location.BucketName;
                    break;
                // Only the cloud type and container name are copied for this type; LocationPath
                // stays unset.
                case LocationType.WelleRix:
                    var azureLocation = (CloudBackupLocation)backupLocation;
                    configBackupLocation.CloudType = azureLocation.CloudType;
                    configBackupLocation.ContainerName = azureLocation.ContainerName;
                    break;
            }
            return configBackupLocation;
        }

        /// <summary>
        /// Rebuilds a configuration location from the DTO's type name. The returned subclass is
        /// picked by LocationType. Credentials are attached only when the DTO is a
        /// BackupLocationWithCredentails.
        /// </summary>
        public static Vmb.SharedContracts.Data.Config.BackupLocation Map(Lannoto.Contracts.Dto.Rest.BackupLocation backupLocation)
        {
            // The type name is matched case-insensitively, so "localdisk" and "LocalDisk" both
            // select LocalDisk; a name that matches no member makes Enum.Parse throw.
            var locationType = (LocationType)System.Enum.Parse(typeof (LocationType), backupLocation.LocationType, true);
            // Stays null, and is returned as null, for any parsed LocationType that has no case
            // below.
            Vmb.SharedContracts.Data.Config.BackupLocation configBackupLocation = null;
            switch (locationType)
            {
                case LocationType.LocalDisk:
                    // The path is split on ':' into a drive part and a directory part. For example
                    // "D:\Backups" gives "D" and "\Backups", so driveLetter becomes "D:".
                    var split = backupLocation.LocationPath.Split(':');
                    string driveLetter = split[0] + ":";
                    // Drops the first character of the part after the colon, the separator right
                    // after the drive. "\Backups" becomes "Backups", the directory stored relative
                    // to the drive.
                    string directory = split[1].Substring(1, split[1].Length - 1);
                    // Looks up the drive on the machine running this code and writes its serial
                    // number back into the incoming DTO as well, so the caller's object changes
                    // too.
                    backupLocation.VolumeSerialNumber = LocalDrives.GetSingleDrive(driveLetter).VolumeSerialNumber;
                    configBackupLocation = new LocalBackupLocation
                    {
                        ID = backupLocation.BackupLocationId,
                        Description = backupLocation.LocationPath,
                        Size = backupLocation.Size,
                        VolumeSerialNumber = backupLocation.VolumeSerialNumber,
                        FileSystem = backupLocation.FileSystem,
                        DeviceId = driveLetter,
                        Name = "Drive " + driveLetter,
                        Directory = directory,
                        VolumeName = "",
                        SharedAsCredentials = new NetworkCredential()
                    };
                    // The default empty credential set in the initializer is replaced only for
                    // DTOs that carry credentials; its first argument is always an empty string.
                    if (backupLocation is BackupLocationWithCredentails)
                    {
                        ((LocalBackupLocation)configBackupLocation).SharedAsCredentials = new NetworkCredential(
                        "",
                        ((BackupLocationWithCredentails) backupLocation).CredentialUsername,
                        ((BackupLocationWithCredentails) backupLocation).CredentialPassword,
                        ((BackupLocationWithCredentails)backupLocation).CredentialDomain);
                    }
                    break;
                case LocationType.LocalNetwork:
                    configBackupLocation = new NetworkBackupLocation
                    {
                        ID = backupLocation.BackupLocationId,
                        UncPath = backupLocation.LocationPath,
                        Description = backupLocation.LocationPath
                    };
                    // Same credential pattern as the local disk case, but stored in Credential,
                    // not SharedAsCredentials.
                    if (backupLocation is BackupLocationWithCredentails)
                    {
                        ((NetworkBackupLocation)configBackupLocation).Credential = new NetworkCredential(
                        "",
                        ((BackupLocationWithCredentails) backupLocation).CredentialUsername,
                        ((BackupLocationWithCredentails) backupLocation).CredentialPassword,
                        ((BackupLocationWithCredentails)backupLocation).CredentialDomain);
                    }
                   
                    break;
                case LocationType.LannotoOffsiteServer:
                    configBackupLocation = new ServerBackupLocation
                    {
                        ID = backupLocation.BackupLocationId,
                        ServerAddress = backupLocation.LocationPath,
                        ServerType = ServerBackupLocationType.LannotoOffsiteServer
                    };
                    // Each port is copied only when positive; zero or a negative value leaves
                    // whatever default the ServerBackupLocation object already has.
                    if (backupLocation.LannotoOffsiteServerControlPort > 0)
                    {
                        ((ServerBackupLocation)configBackupLocation).ControlPort = backupLocation.LannotoOffsiteServerControlPort;
                    }

                    if (backupLocation.LannotoOffsiteServerDataPort > 0)
                    {
                        ((ServerBackupLocation)configBackupLocation).DataPort = backupLocation.LannotoOffsiteServerDataPort;
                    }
                    // Built after the port checks, so the effective control port is shown, whether
                    // copied or default. For example LocationPath "srv1" with control port 5000
                    // gives "srv1:5000".
                    configBackupLocation.Description = $"{backupLocation.LocationPath}:{((ServerBackupLocation)configBackupLocation).ControlPort}";
                    // Server credentials use UserAccountCredential, which takes no domain, so
                    // CredentialDomain from the DTO is not carried over here.
                    if (backupLocation is BackupLocationWithCredentails)
                    {
                        ((ServerBackupLocation)configBackupLocation).Credential = new UserAccountCredential(
                            "",
                            ((BackupLocationWithCredentails) backupLocation).CredentialUsername,
                            ((BackupLocationWithCredentails) backupLocation).CredentialPassword);
                    }

                    break;
                case LocationType.S3:
                    configBackupLocation = new S3BackupLocation
                    {
                        ID = backupLocation.BackupLocationId,
                        S3Type = backupLocation.S3BackupLocationType,
                        BucketName = backupLocation.S3BucketName,
                        Region = backupLocation.S3Region

                    };
                    // S3 credentials pass the DTO's username and password into an
                    // S3AccountCredential; no domain is used.
                    if (backupLocation is BackupLocationWithCredentails credentailBackupLocation)
                    {
                        ((S3BackupLocation)configBackupLocation).Credential = new S3AccountCredential(
                            "",
                            credentailBackupLocation.CredentialUsername,
                            credentailBackupLocation.CredentialPassword);
                    }

                    break;
                case LocationType.WelleRix:
                    configBackupLocation = new CloudBackupLocation
                    {
                        ID = backupLocation.BackupLocationId,
                        CloudType = backupLocation.CloudType
                    };
                    // Cloud locations take a UserAccountCredential, and unlike the other types no
                    // Description is set.
                    if (backupLocation is BackupLocationWithCredentails credentialBackupLocation)
                    {
                        ((CloudBackupLocation)configBackupLocation).Credential = new UserAccountCredential(
                            "",
                            credentialBackupLocation.CredentialUsername,
                            credentialBackupLocation.CredentialPassword);
                    }
                    break;
            }
            // The result can be null, per the comment at the declaration of configBackupLocation.
            return configBackupLocation;
        }
    }
}
namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        /// <summary>
        /// Gets a List of History entries with Restore Points.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="lannotoVirtualMachineRef">Reference to the virtual machine to be filtered by.</param>
        /// <param name="filter">Numeric result filter.</param>
        /// <param name="from">From whenever. yyyyMMdd.</param>
        /// <param name="to">Until when. yyyyMMdd.</param>
        /// <param name="topItemsCount">number of entries to return.</param>
        /// <returns></returns>
        public BaseResponse Restores(string sessionToken, string lannotoVirtualMachineRef, string filter, string from, string to, int? topItemsCount, string filterType)
        {
            // Remains false unless a history query step reports a non-success result. A VM that
            // cannot be resolved leaves it false, so the response then reports success with an
            // empty list.
            bool failed = false;
            var result = new ServiceReturn();
            var details = new List<OperationRestoreDetails>();
            Vmb.SharedContracts.Data.Config.VirtualMachine resolvedVirtualMachine = null;

            var queryParams = new ArchivedJobQueryParameters
            {
                IncludeResultSummary = true,
            };

            // Zero is the filter used when none is given; short.TryParse also yields 0 for text it
            // cannot parse, so "abc" behaves like no filter.
            short filterInteger = 0;
            if (!string.IsNullOrEmpty(filter))
            {
                short.TryParse(filter, out filterInteger);
            }

            DateTime datetime;
            // An empty from defaults to the start of the year 2000, while a non-empty value that
            // is not exactly yyyyMMdd becomes null, an unbounded start rather than that default.
            DateTime? convertedDateTimeFrom = !string.IsNullOrEmpty(from)
                ? DateTime.TryParseExact(from, "yyyyMMdd", null, DateTimeStyles.None, out datetime)
                    ? datetime
                    : (DateTime?)null
                : new DateTime(2000, 1, 1);
            // An empty to defaults to the current local time; an unparsable value becomes null
            // instead.
            DateTime? convertedDateTimeTo = !string.IsNullOrEmpty(to)
                ? DateTime.TryParseExact(to, "yyyyMMdd", null, DateTimeStyles.None, out datetime)
                ? datetime
                : (DateTime?)null
                : DateTime.Now;
            // A null, zero or negative count falls back to 20 entries; for example null fails the
            // comparison with 0 and selects 20.
            int topItemsCountInteger = topItemsCount > 0 ? (int)topItemsCount : 20;
            JobOperationType jobOperationType = JobOperationType.BackupJob;
            if (!string.IsNullOrEmpty(filterType))
            {
                // Only a case-insensitive "restore" selects restore jobs; any other non-empty
                // text, and no text at all, keep backup jobs.
                jobOperationType = filterType.ToLower() == "restore"
                    ? JobOperationType.RestoreJob
                    : JobOperationType.BackupJob;
            }

            // All agent calls for this request run within this single proxy use; the locals
            // declared above carry their outputs back out.
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
            {
                // The reference is resolved to a configuration VM first, because the history query
                // identifies the VM by host id and system id, not by reference.
                result = ((IAgentConfiguration)serviceProxy).ConfigGetVirtualMachine(sessionToken, new List<string> { lannotoVirtualMachineRef }, out List<Vmb.SharedContracts.Data.Config.VirtualMachine> configVMs);
                // When the lookup fails or finds nothing, no query parameters are set and the
                // history query below is skipped.
                if (result.ReturnResult == ServiceReturnResult.Succeeded && configVMs.Any())
                {
                    resolvedVirtualMachine = configVMs.First();
                    queryParams.HostVmIdentifiers = new List<HostVmIdentifier>()
                    {
                        new HostVmIdentifier() { HostId = resolvedVirtualMachine.HostId, VirtualMachineSystemId = resolvedVirtualMachine.VirtualMachineSystemId },
                    };
                    queryParams.JobType = new JobType() { OperationType = jobOperationType };
                    // Only Success and Failed restrict ResultTypes; any other numeric value,
                    // including 0, leaves result types unfiltered.
                    switch ((ArchivedJobFilterOptions)filterInteger)
                    {
                        case ArchivedJobFilterOptions.Success:
                            queryParams.ResultTypes = new List<Vmb.SharedContracts.Data.Controllers.BaseResult>(new Vmb.SharedContracts.Data.Controllers.BaseResult[] { Vmb.SharedContracts.Data.Controllers.BaseResult.Success });
                            break;
                        case ArchivedJobFilterOptions.Failed:
                            queryParams.ResultTypes = new List<Vmb.SharedContracts.Data.Controllers.BaseResult>(new Vmb.SharedContracts.Data.Controllers.BaseResult[] { Vmb.SharedContracts.Data.Controllers.BaseResult.Failed });
                            break;
                    }
                }

                if (resolvedVirtualMachine != null)
                {
                    // Opens a server-side cursor; cursorRef must be passed to every page request
                    // and to EndJobHistoryQuery.
                    result = ((IAgentHistory)serviceProxy).BeginJobHistoryQuery(sessionToken, out string cursorRef, convertedDateTimeFrom, convertedDateTimeTo, queryParams);

                    if (result.ReturnResult == ServiceReturnResult.Succeeded)
                    {
                        bool moreAvailable;
                        List<Lannoto.Contracts.Data.Jobs.ArchivedJob> nextEntries;
                        // Pages are requested topItemsCountInteger entries at a time until the
                        // agent has no more or enough details are collected. A short page triggers
                        // another request, so the total can end up past the limit.
                        do
                        {
                            // A failed page only sets the flag; the loop still maps whatever
                            // entries came back and still continues while moreAvailable is set.
                            result = ((IAgentHistory)serviceProxy).GetNextJobHistoryEntries(sessionToken, cursorRef, out nextEntries, out moreAvailable, topItemsCountInteger);
                            if (result.ReturnResult != ServiceReturnResult.Succeeded)
                            {
                                failed = true;
                            }
                            foreach (var unrealHistory in nextEntries)
                            {
                                details.Add(Mappers.JobMapper.MapRestore(unrealHistory, providerFactory.ProductBrandManager.ProductName, legacyLogger));
                            }
                        } while (moreAvailable && details.Count < topItemsCountInteger);
                        // The cursor is closed even when a page failed, and a failure to close
                        // also marks the response as failed.
                        result = ((IAgentHistory)serviceProxy).EndJobHistoryQuery(sessionToken, cursorRef);
                        if (result.ReturnResult != ServiceReturnResult.Succeeded)
                        {
                            failed = true;
                        }
                    }
                    else
                    {
                        failed = true;
                    }
                }
            });

            // The messages come from whichever agent call last assigned result, which is usually
            // EndJobHistoryQuery.
            return new OperationRestoreHistoryResponse(sessionToken, !failed, details, result.InformationMessage, result.VagueInformationMessage);
        }

        /// <summary>
        /// Gets a List of History entries for backups.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="filter">Numeric backup location history filter.</param>
        /// <param name="from">From whenever. yyyyMMdd.</param>
        /// <param name="to">Until when. yyyyMMdd.</param>
        /// <param name="topItemsCount">number of entries to return.</param>
        /// <returns></returns>
        public BaseResponse Operations(string sessionToken, string filter, string from, string to, int? topItemsCount, string filterType)
        {
            // Holds the license lookup, whose messages are forwarded only when a license condition
            // stops the operation.
            var licenseResult = new ServiceReturn<List<LicenseDetails>>();
            var licenseIssues = false;
            var failed = false;
            var result = new ServiceReturn();
            var details = new List<OperationHistoryDetails>();
            IEnumerable<Contracts.Data.Jobs.ArchivedJob> archivedJobs;
            // The agent returns newest runs first and at most topItemsCount reports. A null count
            // means 20, while 0 or a negative value is passed through unchanged.
            var queryParams = new ArchivedOperationsQueryParameters
            {
                IncludeResultSummary = true,
                JobOrder = List_Arrangement.last_run_descending,
                NumberOfReportsToReturn = topItemsCount ?? 20,
                TryAndReturnAtLeastOneReportRegardlessOfTypeAndDateFilters = true,
            };

            short parsedFilter;
            // The parsed value is clamped into the byte range, so "-3" becomes 0 and "300" becomes
            // 255; empty or unparsable text also gives 0.
            byte filterInteger = !string.IsNullOrEmpty(filter)
                ? (byte) (short.TryParse(filter, out parsedFilter) ? Math.Max(0, Math.Min((int) byte.MaxValue, (int) parsedFilter)) : 0)
                : (byte) 0;
            // validate backup location history filter - consider out of bound values to be all backups
            queryParams.BackupLocationHistoryFilter = filterInteger < System.Enum.GetValues(typeof (ArchivedJobFilterOptions)).Length ? (ArchivedJobFilterOptions) filterInteger : ArchivedJobFilterOptions.All;

            DateTime datetime;
            // Unlike Restores, both dates simply become null, meaning no bound, when empty or not
            // exactly yyyyMMdd.
            DateTime? convertedDateTimeFrom = !string.IsNullOrEmpty(from) && DateTime.TryParseExact(from, "yyyyMMdd", null, DateTimeStyles.None, out datetime)
                    ? (DateTime?) datetime
                    : null;
            DateTime? convertedDateTimeTo = !string.IsNullOrEmpty(to) && DateTime.TryParseExact(to, "yyyyMMdd", null, DateTimeStyles.None, out datetime)
                    ? (DateTime?) datetime
                    : null;
            // Case-insensitive "restore" or "backup" narrows the job kind; anything else, or no
            // value, queries all operations.
            JobOperationType jobOperationType = JobOperationType.All;
            if (!string.IsNullOrEmpty(filterType))
            {
                jobOperationType = filterType.ToLower() == "restore"
                    ? JobOperationType.RestoreJob
                    : filterType.ToLower() == "backup"
                        ? JobOperationType.BackupJob
                        : JobOperationType.All;
            }
            queryParams.JobOperationTypeFilter = jobOperationType;

            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
            {
                HostType hostType = HostType.Agent;
                // The license check runs before the history query, and a failed license call does
                // not stop the query.
                licenseResult = ((IAgentLicensing) serviceProxy).GetLicenses(sessionToken, true);
                if (licenseResult.ReturnResult == ServiceReturnResult.Succeeded)
                {
                    var licenseData = licenseResult.ReturnData;
                    // licenseIssues is set when no returned license has the Trial or Free edition.
                    // In that case the lambda returns before GetArchivedOperations, so details
                    // stays empty and the response is unsuccessful.
                    licenseIssues = !licenseData.Any(license =>
                        license.Edition == LicenseKeyEdition.Trial || license.Edition == LicenseKeyEdition.Free);
                    if (licenseIssues)
                    {
                        return;
                    }
                }

                // The two extra out values are discarded; the query always asks for agent host
                // type.
                result = ((IAgentReports)serviceProxy).GetArchivedOperations(sessionToken, queryParams, out archivedJobs,
                out var _, out var _, hostType);
                if (result.ReturnResult != ServiceReturnResult.Succeeded)
                {
                    failed = true;
                    return;
                }

                // Each archived job becomes one history detail, in the newest-first order the
                // agent returned.
                foreach(var unrealHistoryDetails in archivedJobs)
                {
                    details.Add(Mappers.JobMapper.MapHistory(unrealHistoryDetails, providerFactory.ProductBrandManager.ProductName, legacyLogger));
                }
            });

            // Messages are passed only in the license case; a plain query failure reports failure
            // without any message text.
            return new OperationHistoryResponse(sessionToken, !failed && !licenseIssues, details,
                licenseIssues ? result.InformationMessage : null, licenseIssues ? result.VagueInformationMessage : null,
                licenseIssues ? licenseResult.InformationMessage : null, licenseIssues ? licenseResult.VagueInformationMessage : null);
        }

        /// <summary>
        /// Sets a subscription portal username and password.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="portalAuthenticationData"></param>
        /// <returns></returns>
        public BaseResponse SubscriptionLink(string sessionToken, PortalAuthenticationData portalAuthenticationData)
        {
            var result = new ServiceReturn();
            var mspStatus = new MspStatus();
            // execute the remote call to the agent
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int) ClientType.Other, serviceProxy =>
            {
                // Null or empty portal credentials are sent as empty strings, so the agent call
                // never receives null for them.
                result = ((IAgentMspLink) serviceProxy).MspTestConnection(sessionToken,
                    !string.IsNullOrEmpty(portalAuthenticationData.PortalKeyOrUsername) ? portalAuthenticationData.PortalKeyOrUsername : "", 
                     !string.IsNullOrEmpty(portalAuthenticationData.PortalPassword) ? portalAuthenticationData.PortalPassword : "", out mspStatus);
            });
            // Only the connection test result decides success; the MspStatus it returns is not
            // included in the response.
            return new BaseResponse(sessionToken, result.ReturnResult == ServiceReturnResult.Succeeded);
        }

        /// <summary>
        /// Gets whether the host has been linked to the management zone and returns any additional information.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <returns></returns>
        public BaseResponse SubscriptionLinkStatus(string sessionToken)
        {
            var result = new ServiceReturn();
            var mspStatus = new MspStatus();
            // execute the remote call to the agent
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
            {
                result = ((IAgentMspLink)serviceProxy).MspGetStatus(sessionToken, out mspStatus);
            });

            // Linked is true only for the Linked status. mspStatus starts as a fresh object, so
            // these reads do not depend on the call having filled it.
            return new SubscriptionLinkStatusResponse(sessionToken, result.ReturnResult == ServiceReturnResult.Succeeded, mspStatus.Status == Contracts.Data.MspClient.SubscriptionLinkStatus.Linked, mspStatus.LinkFailedReason,
                result.InformationMessage, result.VagueInformationMessage);
        }

        /// <summary>
        /// Gets a List of virtual machines and returns it to the caller.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <returns></returns>
        public BaseResponse VirtualMachineList(string sessionToken)
        {
            ServiceReturn serviceReturn = new ServiceReturn();
            IEnumerable<Vmb.SharedContracts.Data.Config.VirtualMachineBase> summaryList = new List<Vmb.SharedContracts.Data.Config.VirtualMachineBase>();
            // execute the remote call to the agent
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
            {
                // The summary list replaces the empty default only when the agent call assigns it
                // through its out parameter.
                serviceReturn = ((IAgentVirtualMachineSummary)serviceProxy).GetVirtualMachine(sessionToken, out summaryList);
            });
            // create a new response DTO
            var response = new VirtualMachineListResponse(sessionToken, serviceReturn.ReturnResult == ServiceReturnResult.Succeeded);
            // iterate over the summary list creating new summaries which are then added to the response
            if (serviceReturn.ReturnResult == ServiceReturnResult.Succeeded)
            {
                foreach (var machineBase in summaryList)
                {
                    // Only the short name and reference are exposed per machine; the list keeps
                    // the agent's order.
                    var summary = new VmSummary()
                    {
                        Name = machineBase.ShortName,
                        Ref = machineBase.VirtualMachineReference
                    };
                    response.VirtualMachines.Add(summary);
                }
            }

            return response;
        }

        /// <summary>
        /// Gets a VM
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <returns></returns>
        public BaseResponse VirtualMachineInfo(string sessionToken, string vmRef)
        {
            ServiceReturn serviceReturn = new ServiceReturn();
            IEnumerable<Vmb.SharedContracts.Data.Config.VirtualMachineBase> summaryList = new List<Vmb.SharedContracts.Data.Config.VirtualMachineBase>();
            // Starts unsuccessful, so a failed agent call returns Success false with no machine.
            var response = new VirtualMachineInfoResponse(sessionToken, false);
            // execute the remote call to the agent
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
            {
                serviceReturn = ((IAgentVirtualMachineSummary)serviceProxy).GetVirtualMachine(sessionToken, out summaryList);
            });
            if (serviceReturn.ReturnResult == ServiceReturnResult.Succeeded)
            {
                // find the requested machine in the summary list
                foreach (var machineBase in summaryList)
                {
                    // The match is an exact, case-sensitive string comparison on the reference,
                    // and the first match wins.
                    if (machineBase.VirtualMachineReference != vmRef)
                    {
                        continue;
                    }
                    response.VirtualMachine = new Interface.DTO.VirtualMachine()
                    {
                        Reference = machineBase.VirtualMachineReference,
                        Name = machineBase.ShortName,
                        FullName = machineBase.FullName,
                        FriendlyName = machineBase.FriendlyName,
                        HostId = (int)machineBase.HostId
                    };
                    break;
                }
                // Success is set whenever the listing call succeeded, even if no machine matched
                // vmRef, in which case VirtualMachine is left as the constructor set it.
                response.Success = true;
            }

            return response;
        }

        /// <summary>
        /// Gets a List of retention policies and returns it to the caller.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <returns></returns>
        public BaseResponse RetentionPolicyList(string sessionToken)
        {
            ServiceReturn serviceReturn = new ServiceReturn();
            var policies = new List<Contracts.Data.Config.RetentionPolicy>();
            // execute the remote call to the agent
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
            {
                // Fetches every retention policy available on the agent; no session-specific
                // filtering is done here.
                serviceReturn = ((IAgentConfiguration)serviceProxy).ConfigGetAllAvailableRetentionPolicies(sessionToken, out policies);
            });
            // create a new response DTO
            var response = new RetentionPolicyListResponse(sessionToken, serviceReturn.ReturnResult == ServiceReturnResult.Succeeded);
            // iterate over the summary list creating new summaries which are then added to the response
            if (serviceReturn.ReturnResult == ServiceReturnResult.Succeeded)
                response.RetentionPolicies.AddRange(from retentionPolicy in policies
                                                    select new RetentionPolicy(retentionPolicy.ID, retentionPolicy.Description));
            // Each policy is reduced to its ID and description; on failure the list is left as the
            // response constructor created it.
            return response;
        }

        /// <summary>
        /// Gets Job Status.
        /// </summary>
        /// <returns></returns>
        public BaseResponse Status(string sessionToken, string operationGuid = null)
        {
            // The result holders start as null and only the one matching the request mode is
            // assigned.
            ServiceReturn<List<Contracts.Data.Controllers.ProgressContainer>> progressResult = null;
            ServiceReturn<Contracts.Data.Controllers.ProgressContainer> progressForJobResult = null;
            ServiceReturn processedResult = null;
            var operationExists = true;
            var jobStatuses = new List<JobStatus>();
            // execute the remote call to the agent
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
            {
                var progressObjects = new List<Contracts.Data.Controllers.ProgressContainer>();
                // With no operation guid every current activity is reported; with one, only that
                // job's activity is looked up.
                if (string.IsNullOrEmpty(operationGuid))
                {
                    progressResult = ((IAgentActivity)serviceProxy).GetActivity(sessionToken);
                    if (progressResult.ReturnResult == ServiceReturnResult.Succeeded && progressResult.ReturnData.Any())
                    {
                        progressObjects.AddRange(progressResult.ReturnData);
                    }
                }
                else
                {
                    // A successful call with null data adds nothing, so the response then holds an
                    // empty status list.
                    progressForJobResult = ((IAgentActivity)serviceProxy).GetActivityForJob(sessionToken, operationGuid);
                    if (progressForJobResult.ReturnResult == ServiceReturnResult.Succeeded && progressForJobResult.ReturnData != null)
                    {
                        progressObjects.Add(progressForJobResult.ReturnData);
                    }
                }
                // if there is one object containing null than consider none existant.
                if (progressObjects.Count == 1 && progressObjects.First() == null)
                {
                    // A single null entry from the activity list is treated as no operation, so no
                    // statuses are built.
                    operationExists = false;
                }
                // process progress objects, creating new statuses for each one.
                if (operationExists && progressObjects.Any())
                {
                    foreach (var progressObject in progressObjects)
                    {
                        // Job and progress may each be null; the status fields below fall back to
                        // null, false or 0 for them.
                        var job = progressObject.Job;
                        // Percentage is Current / Total × 100 truncated toward zero; for example
                        // Current 3 and Total 8 give 37.5, stored as 37. A missing or non-positive
                        // Total gives 0.
                        var status = progressObject.Progress;
                        // build the operation status
                        var jobStatus = new JobStatus
                        {
                            JobId = job?.ID,
                            Abortable = status?.AllowAbort ?? false,
                            Percentage = status == null || status.Total <= 0
                                ? 0
                                : (int)((double)status.Current / (double)status.Total * 100D),
                            Status = status != null ? progressObject.Status.ToString() : null,
                            Operation = status?.CurrentOperationCode,
                            SubOperation = status?.CurrentSubOperationCode
                        };
                        // if the operation result was a success then attempt to try and get the operations restore reference.
                        if (progressObject.Status == OperationControllerStatus.Completed && job != null)
                        {
                            // get the last operation result for the given VM.
                            // this will break if we ever allow multiple backups but i'm not sure whether we ever will
                            processedResult = ((IAgentHistory)serviceProxy).GetJobResult(sessionToken, job.ID, out Contracts.Data.Jobs.ArchivedJob result);
                            // For completed jobs the archived result adds the job outcome and the
                            // operation time; a failed lookup leaves those two fields unset.
                            if (processedResult.ReturnResult == ServiceReturnResult.Succeeded)
                            {
                                jobStatus.Result = result.OperationResult.JobResult.ToString();
                                // The time uses the fixed pattern
                                // year-month-day-hour-minute-second with the invariant culture, so
                                // its text does not vary with the server locale.
                                jobStatus.BackupVersionTime = result.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        jobStatuses.Add(jobStatus);
                    }
                }
            });

            return new StatusListResponse(sessionToken, jobStatuses);
        }

        /// <summary>
        /// Assigns a new license to the host. The older form of the contract's AssignLicense
        /// (RestService.StatusLicensesAndHelpers.cs), which nothing calls; named apart so that both halves compile.
        /// </summary>
        /// <returns></returns>
        public BaseResponse AssignLicenseToHost(string sessionToken, LicenseData licenseData)
        {
            // Holds the host lookup result and is overwritten by the assignment result, so the
            // response reflects whichever of those ran last.
            ServiceReturn result = null;
            CannotUseLicenseKeyReason cannotUseLicenseKeyReason = default(CannotUseLicenseKeyReason);
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
            {
                // The license is assigned only after the host id resolves to a configuration host;
                // a failed lookup skips the assignment.
                if ((result = ((IAgentConfiguration)serviceProxy).ConfigGetHost(sessionToken, licenseData.HostId, true, out Vmb.SharedContracts.Data.Config.Host configHost)).ReturnResult == ServiceReturnResult.Succeeded)
                {
                    result = ((IAgentLicensing)serviceProxy).AssignLicenseKeyToHost(sessionToken, (Vmb.SharedContracts.Data.Config.HostBase)configHost, licenseData.SignedKey, out cannotUseLicenseKeyReason);
                }

                // 9.0 upgrade
                try
                {
                    // Runs after the assignment whatever its outcome; failure or an exception here
                    // is only traced and never changes the response.
                    var returnServe = ((IAgentMspLink)serviceProxy).HandleSubscriptionLicense(sessionToken, true);
                    if (returnServe.ReturnResult != ServiceReturnResult.Succeeded)
                    {
                        Tracer.Warn("Handle SPLA License forced Failed", this, "AssignLicense");
                    }
                }
                catch (Exception e)
                {
                    Tracer.Error("Call failed", e, this, "AssignLicense");
                }
            });
            // Success and messages come from the lookup or assignment; cannotUseLicenseKeyReason
            // is not returned.
            return new BaseResponse(sessionToken, result.ReturnResult == ServiceReturnResult.Succeeded, result.InformationMessage, result.VagueInformationMessage);
        }

        /// <summary>
        /// Returns list of user hosts.
        /// </summary>
        /// <returns></returns>
        public BaseResponse Hosts(string sessionToken)
        {
            ServiceReturn result = null;
            IEnumerable<Vmb.SharedContracts.Data.Config.Host> configHosts = null;
            var hostList = new List<Lannoto.Contracts.Dto.Rest.Host>();
            // One proxy use fetches all hosts; the four boolean arguments are passed as given to
            // ConfigGetHosts.
            providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy => { result = ((IAgentConfiguration)serviceProxy).ConfigGetHosts(sessionToken, out configHosts, false, false, false, true); });
            if (result.ReturnResult == ServiceReturnResult.Succeeded)
                // iterate over the host list creating new Host-DTos which are then added to a list
                foreach (var remoteHost in configHosts)
                {
                    // A per-iteration copy is captured by the lambda below, so each VM count call
                    // sees its own host.
                    var configHostLocal = remoteHost;
                    int vmCount = 0;
                    // Each host needs a separate proxy use and agent round trip to count its VMs;
                    // vmCount stays 0 unless the call assigns it.
                    providerFactory.AgentServiceProxyFactory.UseProxy(false, (int)ClientType.Other, serviceProxy =>
                    {
                        result = ((IAgentHostEnvironment)serviceProxy).GetVirtualMachineCount(sessionToken, (Vmb.SharedContracts.Data.Config.HostBase)configHostLocal, out vmCount);
                    });
                    // The OS text joins product name and service pack with ", ", and the host id
                    // is cast to int.
                    hostList.Add(new Lannoto.Contracts.Dto.Rest.Host()
                    {
                        Os = remoteHost.ProductName + ", " + remoteHost.ServicePack,
                        Memory = remoteHost.PhysicalMemory,
                        Name = remoteHost.HostName,
                        Domain = remoteHost.Domain,
                        CpuCount = remoteHost.ProcessorCount,
                        Version = remoteHost.ProductVersion, Id = (int)remoteHost.ID, Type = remoteHost.HostType.ToString(),
                        Vms = vmCount
                    });
                }
            // Hosts are returned in the agent's order; a failed listing returns an empty list with
            // no error flag of its own.
            return new HostList(sessionToken, hostList);
        }
    }
}
