/*
 * Stores virtual-machine backups in Azure Blob and Table storage. Per-realm data containers hold
 * blocks by ID, per-VM info containers hold the lifetime, backup-data, mapping and config files, a
 * retention container records retention runs, and the FilesTable and RetentionPoliciesTable tables
 * index files and policies. Account-level queries list containers by name prefix and read their
 * metadata without any session. All other calls need a session: a StartCloudSession overload
 * checks or takes blob leases whose lease ID is the session GUID, then registers a SessionInfo in
 * the concurrent map. Each later call looks the session up through GetSession, which also renews
 * those leases when due, and EndCloudSession or Dispose releases them. Failures are rethrown as
 * CloudException carrying a per-call dictionary of diagnostic metadata.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Errors;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using RenvaNor.Providers.Azure.Data;
using RenvaNor.Providers.Azure.Helpers;
using RenvaNor.Providers.Azure.Resources;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Win32.SafeHandles;
using Lannoto.Contracts.Interfaces.Logging;
using CloudEnums = RenvaNor.Contracts.CloudStorage.Data.CloudEnums;

namespace RenvaNor.Providers.Azure
{
    /// <summary>
    /// The provider holds no account of its own. Session-based methods take only a session ID and
    /// reach storage through the blob client and table references stored in that session's
    /// SessionInfo, so one instance can serve sessions on several storage accounts at the same
    /// time.
    /// </summary>
    public class AzureProvider : ICloudStorageProvider, IDisposable
    {
        // Session ID - > Session info.
        private readonly ConcurrentDictionary<Guid, SessionInfo> sessions;
        /// <summary>
        /// Duration requested for every lease this class acquires. It is 60 seconds, so the
        /// 40-second renewal throttle in RenewCloudSession and the 20-second start-up timer both
        /// renew comfortably before a lease can lapse.
        /// </summary>
        private readonly TimeSpan leaseTime;
        /// <summary>
        /// Retries whole-file uploads and downloads in UploadFile and DownloadFile; it is built
        /// with the long maximum execution time.
        /// </summary>
        private readonly RetryManager fileRetryManager;
        /// <summary>
        /// Retries single block transfers in UploadBlock and DownloadBlock; it is built with the
        /// block transfer time limit.
        /// </summary>
        private readonly RetryManager blockRetryManager;
        private readonly ILogProvider logProvider;
        private readonly SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
		public const bool TraceEnabled = true;

        /// <summary>
        /// Set once Dispose(bool) has run, so a second Dispose call returns at once instead of
        /// trying to release the same leases again.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Looks up a registered session and, before returning it, runs the private
        /// RenewCloudSession, which by default renews the session's leases at most every 40
        /// seconds; forceRenewal skips that throttle. An unknown ID throws a plain Exception, which
        /// each public caller wraps in its own CloudException.
        /// </summary>
        private SessionInfo GetSession(Guid sessionId, Dictionary<string, string> exceptionMetadata, bool forceRenewal = false)
        {
            if (sessions.TryGetValue(sessionId, out var sessionInfo))
            {
                // Callers such as ListVirtualMachines(Guid) pass null; a fresh dictionary is made
                // so RenewCloudSession can still record its entries, although nothing reads them
                // afterwards.
                if (exceptionMetadata == null)
                {
                    exceptionMetadata = new Dictionary<string, string>();
                }
                // Renewal happens before the session is handed out, so a renewal that storage
                // rejects throws here and the requested operation never starts.
                RenewCloudSession(sessionId, sessionInfo, exceptionMetadata, forceRenewal);
                return sessionInfo;
            }

            throw new Exception(Exceptions.SessionDoesNotExist);
        }

        /// <summary>
        /// Elapsed handler of the start-up timer in StartCloudSession; it renews the info container
        /// lease of the session being started. Because the timer keeps ticking every 20 seconds, a
        /// failed renewal is only logged and the next tick tries again.
        /// </summary>
        private void StartSessionLeaseRenewalTimerElapsed(object sender, ElapsedEventArgs e, Guid sessionId, SessionInfo sessionInfo)
        {
            try
            {
                sessionInfo.Info.RenewLease(sessionId.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout());
            }
            catch (Exception ex)
            {
                Logger(MethodBase.GetCurrentMethod(), $"Failed to renew lease for info container {sessionInfo.Info.Name} while starting session ID {sessionId}.", ex);
            }
        }

        /// <summary>
        /// Sets the process-wide ServicePointManager.DefaultConnectionLimit, so the value (100
        /// unless given) applies to every HttpWebRequest-based connection the process opens
        /// afterwards, not only to this provider. No storage request is made here; accounts arrive
        /// per call or per session.
        /// </summary>
        public AzureProvider(ILogProvider logProvider, int defaultConnectionLimit = 100)
        {
            this.logProvider = logProvider;
            sessions = new ConcurrentDictionary<Guid, SessionInfo>();
            leaseTime = TimeSpan.FromSeconds(60);
            ServicePointManager.DefaultConnectionLimit = defaultConnectionLimit;
            fileRetryManager = new RetryManager(AzureConstants.LongMaxExecutionTime, this.logProvider);
            blockRetryManager = new RetryManager(AzureConstants.MaxBlockTransferTime, this.logProvider);            
        }

        /// <summary>
        /// Proves a connection string works by creating a fixed probe container when it is missing.
        /// A bad string or a rejected request throws straight to the caller without CloudException
        /// wrapping, and a successful run leaves the container in the account.
        /// </summary>
        public void TestConnection(CloudAccountDetails account)
        {
            var blobClient = account.CreateStorageAccountFromConnectionString().CreateCloudBlobClient();
            blobClient
                .GetContainerReference("lannoto-connection-testing")
                .CreateIfNotExists();
        }

        // vm identifier => realms holding backup data for that VM
        public Dictionary<CloudVirtualMachineIdentifier, List<CloudRealmSelector>> GetRealmsForVirtualMachines(CloudAccountDetails account, IEnumerable<CloudVirtualMachineIdentifier> vmIdentifiers)
        {
            // Scans every info container (names starting with vm-), keeps those whose metadata
            // identifies one of the requested VMs and that contain BackupData.dat, and returns the
            // realm selectors read from their metadata grouped per VM. A requested VM with no
            // match gets no key at all, so callers need TryGetValue rather than the indexer.
            var exceptionMetadata = new Dictionary<string, string>();

            var result = new Dictionary<CloudVirtualMachineIdentifier, List<CloudRealmSelector>>();

            try
            {
                Logger(MethodBase.GetCurrentMethod(), $"Retrieving restoreable versions for Virtual Machine Identifiers {vmIdentifiers}");
                var storageAccount = account.CreateStorageAccountFromConnectionString();

                Logger(MethodBase.GetCurrentMethod(), "Storage account retrieved");
                var blobClient = storageAccount.CreateCloudBlobClient();

                Logger(MethodBase.GetCurrentMethod(), "Blob client created");


                //Getting the list of the existing info containers
                var infoContainers = blobClient
                    .ListContainers("vm-")
                    .ToList();
                Logger(MethodBase.GetCurrentMethod(), $"{infoContainers.Count} info containers found");

                // The hash set turns each container's membership test into a lookup that uses the
                // identifier type's own equality and hash code; duplicate identifiers in the input
                // collapse into one.
                var vmIdentifiersHash = vmIdentifiers.ToHashSet();

                // Each container gets its own try block: one with a missing required key
                // (ClusterId, VirtualMachineSystemId or any selector key, whose indexers throw
                // KeyNotFoundException) or an unparsable number is logged and skipped while the
                // remaining containers are still processed.
                foreach (var infoContainer in infoContainers)
                {
                    try
                    {
                        Logger(MethodBase.GetCurrentMethod(), $"Processing info container {infoContainer.Name}");


                        // ListContainers is called without metadata details, so attributes are
                        // fetched for each container before its metadata is read, costing one
                        // extra request per info container.
                        infoContainer.FetchAttributes();
                        Logger(MethodBase.GetCurrentMethod(), "Attributes retrieved");

                        //Getting its metadata and checking if we have a file for it, and the VM Identifier checks out
                        infoContainer.Metadata.TryGetValue(
                            nameof(AzureConstants.InfoMetadataKeys.CustomerId),
                            out var customerId);
                        // CustomerId is optional: TryGetValue leaves it null when the key is
                        // absent and the identifier is built with a null customer, whereas
                        // ClusterId and VirtualMachineSystemId are required.
                        var vmId = new CloudVirtualMachineIdentifier(customerId,
                            infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.ClusterId)],
                            infoContainer.Metadata[
                                nameof(AzureConstants.InfoMetadataKeys.VirtualMachineSystemId)]);
                        Logger(MethodBase.GetCurrentMethod(), $"Virtual Machine Identifier to Compare: {vmId}");
                        if (vmIdentifiersHash.Contains(vmId))
                        {
                            Logger(MethodBase.GetCurrentMethod(), "VM Identifier found");

                            // A matching VM whose container lacks BackupData.dat is not offered as
                            // a restore source; this existence request is only made for containers
                            // whose VM was requested.
                            if (infoContainer.GetBlockBlobReference("BackupData.dat").Exists())
                            {
                                Logger(MethodBase.GetCurrentMethod(), "Backup data exists");

                                // Might be null if the container has no partition metadata
                                infoContainer.Metadata.TryGetValue(nameof(AzureConstants.InfoMetadataKeys.EncodedPartition), out var encodedPartition);

                                // Enum values are stored as integer strings here and go through
                                // Convert.ToInt32 before the cast, so a metadata value "2" becomes
                                // the member with value 2; a non-numeric value throws
                                // FormatException and that container is skipped. KeyCheckValue is
                                // parsed as a 64-bit integer and EncodedPartition may stay null.
                                var realmSelector = new CloudRealmSelector()
                                {
                                    EncryptionAlgo = (CloudEnums.EncryptionAlgorithm)Convert.ToInt32(infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.EncryptionAlgo)]),
                                    Compression = (CloudEnums.CompressionAlgorithm)Convert.ToInt32(infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.Compression)]),
                                    DedupServiceId = infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.DedupServiceId)],
                                    EncodedPartition = encodedPartition,
                                    KeyCheckValue = Convert.ToInt64(infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.KeyCheckValue)]),
                                    RealmSelectorString = infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.RealmSelectorString)]
                                };
                                
                                // One VM can own several info containers, one per realm, so its
                                // selectors accumulate in a list created the first time the VM is
                                // seen.
                                if (!result.TryGetValue(vmId, out var vmRealms))
                                {
                                    vmRealms = new List<CloudRealmSelector>();
                                    result.Add(vmId, vmRealms);
                                }

                                vmRealms.Add(realmSelector);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the log records a skipped container; the returned dictionary gives
                        // no sign that one was left out.
                        Logger(MethodBase.GetCurrentMethod(), $"Error while processing info container {infoContainer.Name}", e);
                    }                    
                }

                return result;
            }
            catch (Exception e)
            {
                // Only failures outside the per-container loop reach here, such as an invalid
                // connection string or a failed listing; this method adds nothing to
                // exceptionMetadata, so it is attached empty.
                var cloudException = new CloudException(Resources.Exceptions.FailedToRetrieveTheVersionsAvailableForRestore, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Builds the account's realm catalogue. Every data container (prefix data-) becomes one
        /// realm entry, and each info container under that realm's VM prefix whose RealmId equals
        /// the data container's and which has at least one backup version in FilesTable is listed
        /// as a VM with its newest version time. Unlike the VM scans, there is no per-container
        /// catch, so one container with missing or malformed metadata fails the whole call.
        /// </summary>
        public CloudAvailableRealmsResponse GetAvailableRealms(CloudAccountDetails account)
        {
            var exceptionMetadata = new Dictionary<string, string>();

            try
            {
                Logger(MethodBase.GetCurrentMethod(), "Retrieving available realms");
                //returned response
                var availableRealms = new CloudAvailableRealmsResponse();

                //Getting the storage account, blog and table clients 
                var storageAccount = account.CreateStorageAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Storage account retrieved");

                var blobClient = storageAccount.CreateCloudBlobClient();
                Logger(MethodBase.GetCurrentMethod(), "Blob client created");

                // Tables go through the Microsoft.Azure.Cosmos.Table SDK, which has its own
                // account type, so a second account object is built from the same account details.
                var tableAccount = account.CreateTableAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Table account retrieved");

                var tableClient = tableAccount.CreateCloudTableClient();
                Logger(MethodBase.GetCurrentMethod(), "Table client created");

                //Getting access to the FilesTable
                var filesTable = tableClient.GetTableReference("FilesTable");
                Logger(MethodBase.GetCurrentMethod(), "Files table prepared");

                //Getting the list of the existing data containers
                var dataContainers = blobClient
                    .ListContainers("data-")
                    .ToList();
                Logger(MethodBase.GetCurrentMethod(), $"{dataContainers.Count} data containers found");
                // exceptionMetadata grows during the scan, so a failure reports how far it got:
                // container counts, each selector and realm ID, and every VM already matched.
                exceptionMetadata.SafeAdd("dataContainers.Count", dataContainers.Count.ToString());

                //Taking each data container and then retrieving their metadata
                foreach (var dataContainer in dataContainers)
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Processing data container: {dataContainer.Name}");
                    
                    dataContainer.FetchAttributes();
                    // Here the enum values are parsed with Enum.Parse, which accepts a member name
                    // or a numeric string, EncodedPartition becomes null when its key is absent,
                    // and every other key is required and throws if missing.
                    Logger(MethodBase.GetCurrentMethod(), "Data Attributes retrieved");

                    //Creating the cloud realm
                    var cloudRealm = new CloudRealmSelector()
                    {
                        DedupServiceId = dataContainer.Metadata[nameof(AzureConstants.DataMetadataKeys.DedupServiceId)],
                        EncodedPartition = dataContainer.Metadata.ContainsKey(nameof(AzureConstants.DataMetadataKeys.EncodedPartition)) ? dataContainer.Metadata[nameof(AzureConstants.DataMetadataKeys.EncodedPartition)] : null,
                        KeyCheckValue = Convert.ToInt64(dataContainer.Metadata[nameof(AzureConstants.DataMetadataKeys.KeyCheckValue)]),
                        Compression = (CloudEnums.CompressionAlgorithm)Enum.Parse(typeof(CloudEnums.CompressionAlgorithm), dataContainer.Metadata[nameof(AzureConstants.DataMetadataKeys.Compression)]),
                        EncryptionAlgo = (CloudEnums.EncryptionAlgorithm)Enum.Parse(typeof(CloudEnums.EncryptionAlgorithm), dataContainer.Metadata[nameof(AzureConstants.DataMetadataKeys.EncryptionAlgo)]),
                        RealmSelectorString = dataContainer.Metadata[nameof(AzureConstants.DataMetadataKeys.RealmSelectorString)]
                    };
                    Logger(MethodBase.GetCurrentMethod(), $"Cloud Realm Selector: {cloudRealm.ToStringFromParameters()}");
                    exceptionMetadata.SafeAdd($"dataContainer-{dataContainer.Name}-cloudRealmSelector-{cloudRealm.ToStringFromParameters()}", cloudRealm.ToStringFromParameters());

                    // RealmId must be a GUID string; the Guid constructor throws FormatException
                    // on anything else, which ends the whole call.
                    var realmId = new Guid(dataContainer.Metadata[nameof(AzureConstants.DataMetadataKeys.RealmId)]);
                    Logger(MethodBase.GetCurrentMethod(), $"Realm ID: {realmId}");
                    exceptionMetadata.SafeAdd($"dataContainer-{dataContainer.Name}-dataRealmId-{realmId}", realmId.ToString());

                    var vmIdentifiers = new List<CloudVirtualMachine>();

                    //Getting existing VM containers only for this cloud realm
                    var infoContainers = blobClient.ListContainers(cloudRealm.ToVmContainerPrefix()).ToList();
                    // The VM prefix only narrows the listing; whether a container belongs to this
                    // realm is decided by comparing its RealmId with the data container's.
                    Logger(MethodBase.GetCurrentMethod(), $"{infoContainers.Count} info containers found");
                    exceptionMetadata.SafeAdd($"{dataContainer.Name} infoContainers.Count", infoContainers.Count.ToString());

                    //Taking each container, retrieving its metadata and checking the realm
                    foreach (var infoContainer in infoContainers)
                    {
                        Logger(MethodBase.GetCurrentMethod(), $"Processing info container: {infoContainer.Name}");

                        //In case there is no metadata, the FetchAttributes() method will not be called automatically when listing the containers
                        //Therefore we need to manually call it.
                        if (!infoContainer.Metadata.Any())
                        {
                            infoContainer.FetchAttributes();
                            Logger(MethodBase.GetCurrentMethod(), "Info Attributes retrieved");
                        }

                        // RealmId is required on every listed info container; a container without
                        // it throws and fails the whole call.
                        var vmRealmId = new Guid(infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.RealmId)]);
                        Logger(MethodBase.GetCurrentMethod(), $"VM Realm ID: {vmRealmId}");
                        exceptionMetadata.SafeAdd($"infoContainer-{infoContainer.Name}-dataContainer-{dataContainer.Name}-vmRealmId", vmRealmId.ToString());

                        if (vmRealmId == realmId)

                        {
                            Logger(MethodBase.GetCurrentMethod(), "VM realm ID matches Data Realm ID");
                            exceptionMetadata.SafeAdd($"infoContainer-{infoContainer.Name}-vmRealmId==dataRealmId-{vmRealmId}", true.ToString());

                            //Getting the VM identifier
                            infoContainer.Metadata.TryGetValue(
                                nameof(AzureConstants.InfoMetadataKeys.CustomerId),
                                out var customerId);
                            // As in the other scans, a missing CustomerId yields a null customer
                            // while ClusterId and VirtualMachineSystemId must be present.
                            var vmId = new CloudVirtualMachine(customerId,
                                infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.ClusterId)],
                                infoContainer.Metadata[
                                    nameof(AzureConstants.InfoMetadataKeys.VirtualMachineSystemId)]);

                            //Getting the backup versions
                            var newVmId = infoContainer.Name + "|" + vmId;
                            // FilesTable rows for a VM are keyed by the info container name, a
                            // pipe and the VM's text form; for example a container c1 and a VM
                            // whose text is v1 give the key c1|v1. UploadFile, DeleteFile and
                            // DeleteVm build keys with the same container-pipe-identifier shape.
                            var existingVersions = filesTable.GetVirtualMachineBackupVersions(newVmId, logProvider);

                            // A matching VM with no recorded versions is left out of the realm's
                            // list instead of being returned without a timestamp.
                            if (!existingVersions.Any())
                            {
                                continue;
                            }

                            // The newest version is the largest timestamp: versions at 01:00 and
                            // 03:00 give 03:00.
                            vmId.LatestVersionTimeStamp = existingVersions.OrderByDescending(s => s).First();

                            vmIdentifiers.Add(vmId);

                            Logger(MethodBase.GetCurrentMethod(), $"Added VM Identifier: {vmId}");
                            exceptionMetadata.SafeAdd($"infoContainer-{infoContainer.Name}-vmIdentifiers-{vmId}", vmId.ToString());
                        }
                    }

                    //Adding realm ID to the returned response as containing this data container and possibly VM containers
                    var realmVirtualMachines = new CloudRealmVirtualMachines
                    {
                        RealmId = realmId,
                        RealmSelector = cloudRealm,
                        VirtualMachineIdentifiers = vmIdentifiers
                    };
                    Logger(MethodBase.GetCurrentMethod(), $"Added realm id: {realmId}");
                    // A realm is added even when no VM matched, so an empty
                    // VirtualMachineIdentifiers list means the data container exists without any
                    // restorable VM.
                    availableRealms.RealmVirtualMachines.Add(realmVirtualMachines);
                }

                return availableRealms;
            }
            catch (Exception e)
            {
                // Any failure, from the listing to one malformed container, ends here with the
                // metadata gathered so far attached.
                var cloudException = new CloudException(Resources.Exceptions.FailedToRetrieveAvailableRealms, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Returns one CloudVirtualMachineRetentionPolicy per row that
        /// RetentionPoliciesTable.GetRetentionPolicies reads; an empty table gives an empty list
        /// rather than an error.
        /// </summary>
        public List<CloudVirtualMachineRetentionPolicy> GetRetentionPolicies(CloudAccountDetails account)
        {
            var exceptionMetadata = new Dictionary<string, string>();

            try
            {
                Logger(MethodBase.GetCurrentMethod(), "Retrieving retention policies");

                //returned response
                var vmRetentionPolicies = new List<CloudVirtualMachineRetentionPolicy>();

                //Getting the storage account, blog and table clients 
                var storageAccount = account.CreateStorageAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Storage account retrieved");

                var blobClient = storageAccount.CreateCloudBlobClient();
                Logger(MethodBase.GetCurrentMethod(), "Blob client created");

                var tableAccount = account.CreateTableAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Table account retrieved");

                var tableClient = tableAccount.CreateCloudTableClient();
                Logger(MethodBase.GetCurrentMethod(), "Table client created");


                //Getting access to the Tables
                var retentionPoliciesTable = tableClient.GetTableReference("RetentionPoliciesTable");
                Logger(MethodBase.GetCurrentMethod(), "Retention policies table prepared");

                //Getting the list of the existing data containers
                var dataContainers = blobClient
                    .ListContainers("data-")
                    .ToList();
                Logger(MethodBase.GetCurrentMethod(), $"{dataContainers.Count} data containers found");
                exceptionMetadata.SafeAdd("dataContainers.Count", dataContainers.Count.ToString());

                var policies = RetentionPoliciesTable.GetRetentionPolicies(retentionPoliciesTable);
                if (policies.Any())
                {
                    Logger(MethodBase.GetCurrentMethod(), $"{policies.Count} retention policies found");

                    foreach (var policy in policies)
                    {
                        // Rows map one-to-one onto the response; they are not filtered by realm or
                        // by whether the VM still has a container.
                        vmRetentionPolicies.Add(new CloudVirtualMachineRetentionPolicy(policy.VirtualMachineIdentifier, policy.RetentionDays));
                        Logger(MethodBase.GetCurrentMethod(), $"Adding policy for VM Identifier {policy.VirtualMachineIdentifier} of {policy.RetentionDays}");
                        exceptionMetadata.SafeAdd($"policyForVm-{policy.VirtualMachineIdentifier}", policy.RetentionDays.ToString());
                    }
                }
                else
                {
                    Logger(MethodBase.GetCurrentMethod(), $"No retention policies have been found");
                }                

                return vmRetentionPolicies;
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Resources.Exceptions.FailedToRetrieveRetentionPolicies, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Lists the identifiers stored in every vm- info container's metadata without checking
        /// realm, backup data or versions. A container lacking ClusterId or VirtualMachineSystemId
        /// is logged and skipped, and two containers describing the same VM produce two entries.
        /// </summary>
        public IEnumerable<CloudVirtualMachineIdentifier> ListVirtualMachines(CloudAccountDetails account)
        {
            var exceptionMetadata = new Dictionary<string, string>();
            var result = new List<CloudVirtualMachineIdentifier>();

            try
            {
                var storageAccount = account.CreateStorageAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Storage account retrieved");

                var blobClient = storageAccount.CreateCloudBlobClient();
                Logger(MethodBase.GetCurrentMethod(), "Blob client created");

                //Getting the list of the existing info containers
                var infoContainers = blobClient
                    .ListContainers("vm-")
                    .ToList();
                Logger(MethodBase.GetCurrentMethod(), $"{infoContainers.Count} info containers found");

                foreach (var infoContainer in infoContainers)
                {
                    try
                    {
                        Logger(MethodBase.GetCurrentMethod(), $"Processing info container {infoContainer.Name}");

                        infoContainer.FetchAttributes();
                        Logger(MethodBase.GetCurrentMethod(), "Attributes retrieved");
     
                        //Getting its metadata
                        infoContainer.Metadata.TryGetValue(
                            nameof(AzureConstants.InfoMetadataKeys.CustomerId),
                            out var customerId);
                        var vmId = new CloudVirtualMachineIdentifier(customerId,
                            infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.ClusterId)],
                            infoContainer.Metadata[nameof(AzureConstants.InfoMetadataKeys.VirtualMachineSystemId)]);
                        
                        result.Add(vmId);
                    }
                    catch (Exception e)
                    {
                        Logger(MethodBase.GetCurrentMethod(), $"Error while processing info container {infoContainer.Name}", e);
                    }
                }
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Resources.Exceptions.FailedtoListTheVirtualMachinesAvailableInTheCurrentSession, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }

            return result;
        }

        /// <summary>
        /// Returns a copy of the session's identifier list, so a caller can change the result
        /// without touching the session; the lookup also renews the session's leases when due. An
        /// unknown session ID surfaces as CloudException.
        /// </summary>
        public IEnumerable<CloudVirtualMachineIdentifier> ListVirtualMachines(Guid sessionId)
        {
            try
            {
                var sessionInfo = GetSession(sessionId, null, false);
                var result = new List<CloudVirtualMachineIdentifier>(sessionInfo.VirtualMachineIdentifiers);
                return result;
            }
            catch (Exception e)
            {
                // Unlike the account-based methods, this path attaches no exception metadata.
                throw new CloudException(Resources.Exceptions.FailedtoListTheVirtualMachinesAvailableInTheCurrentSession, e);
            }
        }

        /// <summary>
        /// Reads and deserializes the _VirtualMachineDetails.altj blob of each vm- info container.
        /// A container whose blob is missing, unreadable or not valid JSON is only logged, so the
        /// result holds at most one entry per info container and may hold none.
        /// </summary>
        public IEnumerable<CloudVirtualMachineDetails> ListVirtualMachineDetails(CloudAccountDetails account)
        {
            var exceptionMetadata = new Dictionary<string, string>();
            var virtualMachineDetails = new List<CloudVirtualMachineDetails>();

            try
            {
                var storageAccount = account.CreateStorageAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Storage account retrieved");

                var blobClient = storageAccount.CreateCloudBlobClient();
                Logger(MethodBase.GetCurrentMethod(), "Blob client created");

                //Getting the list of the existing info containers
                var infoContainers = blobClient
                    .ListContainers("vm-")
                    .ToList();
                Logger(MethodBase.GetCurrentMethod(), $"{infoContainers.Count} info containers found");

                foreach (var infoContainer in infoContainers)
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Processing info container {infoContainer.Name}");

                    // Reading the VM details file
                    var blob = infoContainer.GetBlockBlobReference("_VirtualMachineDetails.altj");
                    try
                    {
                        var blobContents = blob.DownloadText(null, Common.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                        Logger(MethodBase.GetCurrentMethod(), $"Found VM details for info container {infoContainer.Name}");

                        virtualMachineDetails.Add(JsonSerializer.Deserialize<CloudVirtualMachineDetails>(blobContents));
                    }
                    catch (Exception ex)
                    {
                        Logger(MethodBase.GetCurrentMethod(), $"Could not find VM details for info container {infoContainer.Name}", ex);
                    }
                }
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Resources.Exceptions.FailedtoListTheVirtualMachinesAvailableInTheCurrentSession, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }

            return virtualMachineDetails;
        }

        /// <summary>
        /// Finds the VM's info container within the session and returns the version timestamps
        /// FilesTable holds under the key containerName|identifier. A null vmIdentifier falls back
        /// to the session's own VM.
        /// </summary>
        public IEnumerable<DateTime> GetVirtualMachineBackupVersions(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()}
            };

            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);

                // We dont have the VM Identifier if we are in DR so let's use the one from the session.
                if (vmIdentifier == null)
                {
                    vmIdentifier = sessionInfo.VirtualMachineIdentifier;
                }

                // Despite the variable name, this is the info container's name, which is the first
                // half of the FilesTable key.
                var dataContainerName = BlobContainerUtilities.GetInfoContainer(sessionInfo, vmIdentifier, exceptionMetadata).Name;
                var existingVersions = sessionInfo.FilesTable.GetVirtualMachineBackupVersions(dataContainerName + "|" + vmIdentifier, logProvider);
                return existingVersions;
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Resources.Exceptions.FailedToRetrieveVirtualMachinesBackupVersions, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Removes a VM's backup entirely: releases the session's lease on its info container,
        /// deletes the VM's FilesTable entries, deletes the container, then drops the VM and
        /// container from the session's lists.
        /// </summary>
        public void DeleteVm(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()}
            };
            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);

                // We dont have the VM Identifier if we are in DR so let's use the one from the session.
                if (vmIdentifier == null)
                {
                    vmIdentifier = sessionInfo.VirtualMachineIdentifier;
                }

                // Getting the locked info container.
                var infoContainer = BlobContainerUtilities.GetInfoContainer(sessionInfo, vmIdentifier, exceptionMetadata);
                // The lease goes first because Azure refuses to delete a leased container unless
                // the lease ID is presented, and the delete below uses an access condition from
                // Common.GetAccessCondition rather than the session's lease condition.
                infoContainer.ReleaseLease(sessionId.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout());

                // Delete the lifetime entry
                sessionInfo.FilesTable.DeleteByIdentifier(infoContainer.Name + "|" + vmIdentifier, logProvider);
                // Deleting the VM container
                infoContainer.DeleteIfExists(Common.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout());

                // Removing the CloudVirtualMachine from the List of VMs in the SessionInfo.
                sessionInfo.VirtualMachineIdentifiers.Remove(vmIdentifier);
                // The session's lists change only after the storage deletes succeed; if an earlier
                // step throws, the session keeps both entries even though the lease may already
                // have been released.
                sessionInfo.Infos.Remove(infoContainer);
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Resources.Exceptions.VirtualMachineCouldNotBeDeleted, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Starts a session for one VM in one realm. It first rejects unsupported session types,
        /// realm creation outside BackupOrRestore, a running retention and, unless
        /// allowRealmCreation, a missing container or FilesTable. It then ensures both tables,
        /// finds or creates the realm ID, creates the data and info containers with their metadata
        /// and version check, and for BackupOrRestore leases the info container before the reset,
        /// health check and info file upload. The session is registered only after all of that
        /// succeeds.
        /// </summary>
        public CloudStartSessionResponse StartCloudSession(CloudAccountDetails account,
            CloudEnums.SessionType sessionType,
            CloudRealmSelector realmSelector,
            CloudVirtualMachineIdentifier vmIdentifier,
            bool allowRealmCreation,
            bool resetPermissionGranted,
            string vmName = null,
            string hostId = null,
            string hostName = null)
        {
            // Built before the try so every failure, including the argument checks, carries the
            // call's inputs; realmSelector and vmIdentifier are dereferenced here, so a null for
            // either throws NullReferenceException outside the try, without CloudException
            // wrapping.
            var exceptionMetadata = new Dictionary<string, string>()
            {
                { "sessionType", sessionType.ToString() },
                { "realmSelector", realmSelector.ToString() },
                { "vmIdentifier", vmIdentifier.ToString() },
                { "vmName", vmName },
                { "hostId", hostId },
                { "hostName", hostName },
                { "allowRealmCreation", allowRealmCreation.ToString() },
                { "resetPermissionGranted", resetPermissionGranted.ToString() },
            };
            
            // These live outside the try so the outer finally can decide whether a lease must be
            // released: leaseTaken is set only after AcquireLease succeeds, and exceptionThrown is
            // set in every catch.
            SessionInfo sessionInfo = null;
            var sessionId = Guid.Empty;
            var leaseTaken = false;
            var exceptionThrown  = false;

            try
            {
                // Check parameters
                Logger(MethodBase.GetCurrentMethod(), $"Starting {sessionType} session");
                Logger(MethodBase.GetCurrentMethod(), $"Realm Selector: {realmSelector.ToStringFromParameters()}");
                Logger(MethodBase.GetCurrentMethod(), $"Virtual Machine Identifier: {vmIdentifier}");
                Logger(MethodBase.GetCurrentMethod(), $"Virtual Machine Identifier: {vmName}");
                Logger(MethodBase.GetCurrentMethod(), $"Host Id: {hostId}");
                Logger(MethodBase.GetCurrentMethod(), $"Host Name: {hostName}");
                Logger(MethodBase.GetCurrentMethod(), $"Allow Realm Creation: {allowRealmCreation}");
                Logger(MethodBase.GetCurrentMethod(), $"Reset Permission Granted: {resetPermissionGranted}");

                // RetentionTest is served by the overload without a VM identifier, which is the
                // one that leases the retention container; Unknown is never accepted.
                if (sessionType == CloudEnums.SessionType.RetentionTest || sessionType == CloudEnums.SessionType.Unknown)
                {
                    throw new InvalidOperationException(string.Format(Exceptions.SessionTypeNotSupported, sessionType));
                }

                // So allowRealmCreation may be true only for BackupOrRestore; any other accepted
                // type must find its realm already in place.
                if (sessionType != CloudEnums.SessionType.BackupOrRestore && allowRealmCreation)
                {
                    throw new InvalidOperationException(Exceptions.DataContainerCanOnlyBeCreatedInBackupSessions);
                }

                // Generating a new session id
                sessionId = Guid.NewGuid();
                exceptionMetadata.SafeAdd("sessionId", sessionId.ToString());
                Logger(MethodBase.GetCurrentMethod(), $"Session ID: {sessionId}");

                // Creating containers names
                var infoContainerName = realmSelector.ToVmContainerPrefix() + "-" + Cryptography.CalculateMd5HashBase32(vmIdentifier.ToString());
                // The info container name above is the realm's VM prefix, a dash and the Base32
                // MD5 of the identifier's text, so the same VM in the same realm always maps to
                // the same container, and GetAvailableRealms finds it by that prefix.
                exceptionMetadata.SafeAdd("containerInfo", infoContainerName);
                Logger(MethodBase.GetCurrentMethod(), $"Info Container Name: {infoContainerName}");
                
                // Every VM of the realm shares this one data container, which is where blocks are
                // stored.
                var dataContainerName = realmSelector.ToDataContainerName();
                exceptionMetadata.SafeAdd("containerData", dataContainerName);
                Logger(MethodBase.GetCurrentMethod(), $"Data Container Name: {dataContainerName}");

                // Derived from the whole selector string, so every VM of the realm shares one
                // retention container and a retention run on the realm blocks all of their starts.
                var retentionContainerName = "retention-" + Cryptography.CalculateMd5HashBase32($"{realmSelector}");
                Logger(MethodBase.GetCurrentMethod(), $"Retention container name: {retentionContainerName}");
                exceptionMetadata.SafeAdd("retentionContainerName", retentionContainerName);

                // Getting the storage account information
                var storageAccount = account.CreateStorageAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Storage account retrieved");

                var blobClient = storageAccount.CreateCloudBlobClient();
                Logger(MethodBase.GetCurrentMethod(), "Blob client set");

                var tableAccount = account.CreateTableAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Table account retrieved");

                var tableClient = tableAccount.CreateCloudTableClient();
                Logger(MethodBase.GetCurrentMethod(), "Table client set");

                // Creating the SessionInfo to add to the List
                sessionInfo = new SessionInfo()
                {
                    CloudBlobClient = blobClient,
                    Infos = new List<CloudBlobContainer> { blobClient.GetContainerReference(infoContainerName) },
                    Data = blobClient.GetContainerReference(dataContainerName),
                    Retention = blobClient.GetContainerReference(retentionContainerName),

                    FilesTable = tableClient.GetTableReference("FilesTable"),
                    RetentionPoliciesTable = tableClient.GetTableReference("RetentionPoliciesTable"),
                    VirtualMachineIdentifiers = new List<CloudVirtualMachineIdentifier>() { vmIdentifier },

                    SessionType = sessionType,
                    RealmSelector = realmSelector,
                };
                // The containers and tables above are only references; no request is sent until
                // the Exists, create and lease calls that follow.
                Logger(MethodBase.GetCurrentMethod(), "Session info set");

                // Check if this backup can be done
                if (sessionInfo.Retention.Exists() && sessionInfo.Retention.Properties != null && sessionInfo.Retention.Properties.LeaseState == LeaseState.Leased)
                {
                    // A leased retention container means a retention session holds the realm, so
                    // this start is refused. Exists is called first and the Properties it loads
                    // supply the lease state.
                    throw new CloudOperationAlreadyRunningException(
                        string.Format(Exceptions.ThereIsaRetentionAlreadyRunningOnContainer,
                            sessionInfo.Retention.Name),
                        CloudEnums.OperationAlreadyRunningReason.RetentionRunning);
                }

                // If this is a BackupOrRestore operation we can't create the realm, so this realm should already exist
                // Unless the allowRealmCreation is true.
                if (sessionType == CloudEnums.SessionType.BackupOrRestore && !allowRealmCreation && !sessionInfo.Info.Exists())
                {
                    // Infocontainer does not exist. Restore is not possible as the data is missing
                    throw new CloudResetException(Exceptions.BackupDataCouldNotBeFound, CloudEnums.ResetReason.Missing);
                }

                // For BackupOrRestore a missing info container was already turned into a reset
                // exception just above, so this check only rejects the other accepted session
                // types. Each Exists call in this sequence is a separate request.
                if (!allowRealmCreation && !sessionInfo.Info.Exists())
                {
                    throw new CloudException(Exceptions.NoPermissionToCreateInfoContainer);
                }

                if (!allowRealmCreation && !sessionInfo.Data.Exists())
                {
                    throw new CloudException(Exceptions.NoPermissionToCreateDataContainer);
                }

                if (!allowRealmCreation && !sessionInfo.FilesTable.Exists())
                {
                    throw new CloudException(Exceptions.NoPermissionToCreateFilesTable);
                }

                // Both tables are ensured even without allowRealmCreation; in that case FilesTable
                // is already known to exist, but RetentionPoliciesTable may still be created here.
                try
                {
                    var filesTableCreated = sessionInfo.FilesTable.CreateIfNotExists();
                    exceptionMetadata.SafeAdd("filesTableCreate", filesTableCreated.ToString());
                    Logger(MethodBase.GetCurrentMethod(), $"Files Table Created: {filesTableCreated}");

                    var retentionCutoffsCreated = sessionInfo.RetentionPoliciesTable.CreateIfNotExists();
                    exceptionMetadata.SafeAdd("cutoffsTableCreated", retentionCutoffsCreated.ToString());
                    Logger(MethodBase.GetCurrentMethod(), $"Retention Cutoffs Table Created: {retentionCutoffsCreated}");
                }
                catch (Microsoft.Azure.Cosmos.Table.StorageException ex)
                {
                    // Table support is probed through this creation: a 501 response, or a DNS
                    // failure for the table endpoint, becomes CloudInvalidAccountException, which
                    // the outer handler rethrows unwrapped. Any other StorageException is absorbed
                    // here and start-up continues.
                    if (ex.InnerException is WebException webEx)
                    {
                        if (webEx.Response is HttpWebResponse response)
                        {
                            // 501 Not Implemented response returned by Storage Account.
                            if(response.StatusCode == HttpStatusCode.NotImplemented)
                            {
                                Logger(MethodBase.GetCurrentMethod(), "Could not create table as this storage account does not support it");
                                throw new CloudInvalidAccountException(Exceptions.AzureStorageAccountTypeNotSupported, ex);
                            }
                        }
                        else if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            // When storage account is ZRS it does not support tables and throws this error
                            Logger(MethodBase.GetCurrentMethod(), "Could not create table due to name resolution failure. This may be due to a ZRS account");
                            throw new CloudInvalidAccountException(Exceptions.AzureStorageAccountTypeMightBeZrs, ex);
                        }
                    }
                }

                // Validate Realm Selector String Length
                if (realmSelector.ToString().Length > 8000)
                {
                    // A selector string longer than 8000 characters is refused before the data or
                    // info container is created or changed.
                    throw new Exception(Exceptions.RealmSelectorStringTooLong);
                }

                // Get the realm data from the container or create it if allowed
                Guid dataRealmId;
                // A new realm gets a fresh GUID; an existing data container must already carry
                // RealmId in the metadata its Exists call loaded, otherwise it is treated as
                // corrupted and the start fails.
                if (!sessionInfo.Data.Exists())
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Data container {sessionInfo.Data.Name} does not exist");
                    // The ID is only chosen here; it reaches storage through SetupRealmMetadata
                    // and the create and SetMetadata calls that follow.
                    dataRealmId = Guid.NewGuid();
                    Logger(MethodBase.GetCurrentMethod(), $"Realm ID created: {dataRealmId}");
                }
                else
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Data container {sessionInfo.Data.Name} already exists");
                    if (!sessionInfo.Data.Metadata.ContainsKey(nameof(AzureConstants.DataMetadataKeys.RealmId)))
                    {
                        throw new Exception(string.Format(Exceptions.DataContainerIsCorruptedSinceDoesNotContainRealmId, sessionInfo.Data.Name));
                    }
                    dataRealmId = new Guid(sessionInfo.Data.Metadata[nameof(AzureConstants.DataMetadataKeys.RealmId)]);
                    Logger(MethodBase.GetCurrentMethod(), $"Realm ID {dataRealmId} retrieved");
                }
                // Kept on the session so RenewCloudSession can compare info containers against it
                // in the retention path.
                sessionInfo.RealmId = dataRealmId;

                // Put all the information available in the container.
                sessionInfo.Data.SetupRealmMetadata(dataRealmId, realmSelector);

                // Actually creating the container
                var dataContainerCreated = sessionInfo.Data.CreateIfNotExists();
                // Metadata was placed on the reference before creation, so a container created
                // just now carries its realm data from the start.
                if (dataContainerCreated)
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Data container {sessionInfo.Data.Name} created");
                }
                else
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Data container {sessionInfo.Data.Name} was already created");
                }

                // We need to make sure the data is there. In certain cases when an exception is thrown (in a
                // multi-threaded context), CbB does StartCloudSession on remaining VMs with the old realm
                // selector string. In this situation we execute CreateIfNotExists and the container already
                // exists, so we never set this metadata. We therefore do it here outsude the CreateIfNotExists
                // call.
                sessionInfo.Data.SetupRealmMetadata(dataRealmId, realmSelector);
                // SetMetadata replaces the container's whole metadata with the reference's
                // dictionary, so the realm keys are written even when the container already
                // existed.
                sessionInfo.Data.SetMetadata();
                Logger(MethodBase.GetCurrentMethod(), $"Data container {sessionInfo.Data.Name} metadata set");

                // The Version value must be exactly 1; empty metadata, a missing key or any other
                // number stops the start with InvalidContainerVersion, and a non-numeric value
                // throws FormatException. The check reads the local dictionary just written, not a
                // fresh copy from storage.
                if (!sessionInfo.Data.Metadata.Any()
                    || !sessionInfo.Data.Metadata.ContainsKey(nameof(AzureConstants.DataMetadataKeys.Version))
                    || Convert.ToInt32(sessionInfo.Data.Metadata[nameof(AzureConstants.DataMetadataKeys.Version)]) != 1)
                {
                    throw new CloudException(Exceptions.InvalidContainerVersion);
                }

                // Upload realm files in case they are newer
                sessionInfo.Data.UploadRealmFiles(dataRealmId, realmSelector, logProvider);

                // Checking the lease on the data
                if (sessionInfo.Data.Properties != null && sessionInfo.Data.Properties.LeaseState == LeaseState.Leased)
                {
                    // The lease state comes from properties loaded by the earlier Exists or create
                    // calls; a leased data container means a retention session holds the realm,
                    // reported with the RetentionRunning reason.
                    throw new CloudOperationAlreadyRunningException(
                        string.Format(Exceptions.DataContainerAlreadyLeased,
                            sessionInfo.Data.Name),
                        CloudEnums.OperationAlreadyRunningReason.RetentionRunning);
                }

                exceptionMetadata.SafeAdd("dataContainerCreated", dataContainerCreated.ToString());
                exceptionMetadata.SafeAdd("realmId", dataRealmId.ToString());

                // VM realm
                Logger(MethodBase.GetCurrentMethod(), !sessionInfo.Info.Exists() ? $"Info container {sessionInfo.Info.Name} does not exist" : $"Info container {sessionInfo.Info.Name} already exists");

                // Fill metadata
                sessionInfo.Info.SetupInfoMetadata(dataRealmId, realmSelector, vmIdentifier);
                
                // Same pattern as the data container: metadata is put on the reference before
                // CreateIfNotExists and written again after it.
                var infoContainerCreated = sessionInfo.Info.CreateIfNotExists();
                exceptionMetadata.SafeAdd("infoContainerCreated", infoContainerCreated.ToString());

                if (infoContainerCreated)
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Info container {sessionInfo.Info.Name} created");
                }
                else
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Info container {sessionInfo.Info.Name} was already created");
                }

                // We need to make sure this is set in case the container already existed. If the previous attempt
                // to back up this VM failed after the creation of the container but before setting the metadata
                // the data will never get set. So we do this as a failsafe to force this.
                sessionInfo.Info.SetupInfoMetadata(dataRealmId, realmSelector, vmIdentifier);
                sessionInfo.Info.SetMetadata();
                Logger(MethodBase.GetCurrentMethod(), $"Info container {sessionInfo.Info.Name} metadata set");

                // The info container gets the same exact-version check as the data container.
                if (!sessionInfo.Info.Metadata.Any()
                    || !sessionInfo.Info.Metadata.ContainsKey(nameof(AzureConstants.InfoMetadataKeys.Version))
                    || Convert.ToInt32(sessionInfo.Info.Metadata[nameof(AzureConstants.InfoMetadataKeys.Version)]) != 1)
                {
                    throw new CloudException(Exceptions.InvalidContainerVersion);
                }

                // Declared outside the try so the finally can dispose it; it stays null for
                // session types that take no lease.
                Timer vmLeaseRenewalTimer = null;

                try
                {
                    // Only BackupOrRestore leases the info container. Other accepted types are
                    // registered without any lease, and RenewCloudSession and EndCloudSession then
                    // have nothing to renew or release for them.
                    if (sessionType == CloudEnums.SessionType.BackupOrRestore)
                    {
                        // If the infoContainer lease is already taken, it means the VM already has a Backup/Restore session that
                        // Was never closed.
                        if (sessionInfo.Info.Properties != null && sessionInfo.Info.Properties.LeaseState == LeaseState.Leased)
                        {
                            // An existing lease means another session still holds this VM; the
                            // start fails with VmOperationAlreadyRunning instead of waiting for
                            // that 60-second lease to lapse.
                            throw new CloudOperationAlreadyRunningException(
                                string.Format(Exceptions.InfoContainerAlreadyLeased,
                                    sessionInfo.Info.Name),
                                CloudEnums.OperationAlreadyRunningReason.VmOperationAlreadyRunning);
                        }

                        // The proposed lease ID is the session GUID string, which is how later
                        // renew and release calls name this session's lease without storing a
                        // separate ID.
                        sessionInfo.Info.AcquireLease(leaseTime, sessionId.ToString());
                        leaseTaken = true;

                        // The timer renews every 20 seconds, a third of the 60-second lease, while
                        // the possibly slow steps below run; the finally disposes it before the
                        // method returns, after which renewal happens only when calls pass through
                        // GetSession.
                        vmLeaseRenewalTimer = new Timer(20000);
                        vmLeaseRenewalTimer.Elapsed
                            += (sender, e) => StartSessionLeaseRenewalTimerElapsed(sender, e, sessionId, sessionInfo);

                        vmLeaseRenewalTimer.Start();

                        // This needs to happen after acquiring the lease or else it will remove the
                        // Lock for a session that is still valid.
                        if (resetPermissionGranted)
                        {
                            Logger(MethodBase.GetCurrentMethod(), $"Resetting VM {sessionInfo.VirtualMachineIdentifier}");
                            // The reset runs under this session's lease, which the timer keeps
                            // alive for as long as it takes.
                            sessionInfo.ResetVirtualMachine(logProvider);
                            Logger(MethodBase.GetCurrentMethod(), $"VM {sessionInfo.VirtualMachineIdentifier} reset");
                        }

                        // Do health check for existing VMs. We don't want to do it for new VMs
                        if (!allowRealmCreation)
                        {
                            Logger(MethodBase.GetCurrentMethod(), $"Performing health check");
                            sessionInfo.PerformHealthCheck(logProvider);
                            Logger(MethodBase.GetCurrentMethod(), $"Health check done");
                        }

                        // UploadInfoFiles will overwrite existing data if we are allowed to
                        sessionInfo.Info.UploadInfoFiles(dataRealmId, realmSelector, vmIdentifier, vmName, hostId, hostName, logProvider);
                    }
                }
                finally
                {
                    vmLeaseRenewalTimer?.Dispose();
                }
                
                // The key is a fresh GUID, so the add cannot collide with another session; the
                // session becomes visible to other calls only from this point.
                sessions.TryAdd(sessionId, sessionInfo);

                return new CloudStartSessionResponse(sessionId, dataRealmId, 1);
            }
            catch (CloudOperationAlreadyRunningException)
            {
                // These three exception types already describe the problem to the caller, so they
                // pass through unwrapped; setting the flag still lets the finally release a lease
                // taken before the failure.
                exceptionThrown = true;
                throw;
            }
            catch (CloudResetException)
            {
                exceptionThrown = true;
                throw;
            }
            catch (CloudInvalidAccountException)
            {
                exceptionThrown = true;
                throw;
            }
            catch (Exception e)
            {
                exceptionThrown = true;

                // CloudException thrown above, such as InvalidContainerVersion or the permission
                // errors, also lands here and is wrapped again with the session type in the
                // message.
                var cloudException = new CloudException(string.Format(Exceptions.CouldNotStartBackupOrRestoreSession, sessionType), e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
            finally
            {
                // Release failures are only logged so they never replace the exception in flight;
                // sessionInfo is null only when the failure came before it was built, and
                // leaseTaken is still false then.
                try
                {
                    // Only release the lease if we already allocated it
                    if (exceptionThrown && leaseTaken)
                    {
                        sessionInfo?.Info.ReleaseLease(sessionId.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                    }
                }
                catch (Exception ex)
                {
                    Logger(MethodBase.GetCurrentMethod(), "Could not release lease", ex);
                }
            }
        }

        /// <summary>
        /// Starts a realm-wide session without a single VM. The data container must already exist
        /// and is leased for the session; for RetentionTest the retention container is created when
        /// missing, checked and leased as well; BlobContainerUtilities.GetVirtualMachinesAndInfo
        /// then fills the session's VM and info container lists. No session type is rejected here,
        /// and any type other than RetentionTest needs the retention container to exist already.
        /// </summary>
        public CloudStartSessionResponse StartCloudSession(
            CloudAccountDetails account,
            CloudEnums.SessionType sessionType,
            CloudRealmSelector realmSelector)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                { "sessionType", sessionType.ToString() },
                { "realmSelector", realmSelector.ToString() },
            };

            try
            {
                // Check parameters
                Logger(MethodBase.GetCurrentMethod(), $"Starting {sessionType} session");
                Logger(MethodBase.GetCurrentMethod(), $"Session Type: {sessionType}");
                Logger(MethodBase.GetCurrentMethod(), $"Realm Selector: {realmSelector}");

                // Generating a new session id
                var sessionId = Guid.NewGuid();
                Logger(MethodBase.GetCurrentMethod(), $"Session ID: {sessionId}");
                exceptionMetadata.SafeAdd("sessionId", sessionId.ToString());

                // Getting the storage account information
                var storageAccount = account.CreateStorageAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Storage account retrieved");

                var blobClient = storageAccount.CreateCloudBlobClient();
                Logger(MethodBase.GetCurrentMethod(), "Blob client set");

                var tableAccount = account.CreateTableAccountFromConnectionString();
                Logger(MethodBase.GetCurrentMethod(), "Table account retrieved");

                var tableClient = tableAccount.CreateCloudTableClient();
                Logger(MethodBase.GetCurrentMethod(), "Table client set");

                // Creating containers names
                var dataContainerName = realmSelector.ToDataContainerName();
                Logger(MethodBase.GetCurrentMethod(), $"Data container name: {dataContainerName}");
                exceptionMetadata.SafeAdd("dataContainerName", dataContainerName);

                var retentionContainerName = "retention-" + Cryptography.CalculateMd5HashBase32($"{realmSelector}");
                Logger(MethodBase.GetCurrentMethod(), $"Retention container name: {retentionContainerName}");
                exceptionMetadata.SafeAdd("retentionContainerName", retentionContainerName);

                // The retention and archive names both come from the selector string's Base32 MD5
                // and differ only in their prefix.
                var archiveContainerName = "archive-" + Cryptography.CalculateMd5HashBase32($"{realmSelector}");
                Logger(MethodBase.GetCurrentMethod(), $"Archive container name: {archiveContainerName}");
                exceptionMetadata.SafeAdd("archiveContainerName", archiveContainerName);

                // Creating the SessionInfo to add to the List
                var sessionInfo = new SessionInfo()
                {
                    CloudBlobClient = blobClient,
                    Data = blobClient.GetContainerReference(dataContainerName),
                    Retention = blobClient.GetContainerReference(retentionContainerName),
                    Archive = blobClient.GetContainerReference(archiveContainerName),

                    FilesTable = tableClient.GetTableReference("FilesTable"),
                    VirtualMachineIdentifiers = new List<CloudVirtualMachineIdentifier>(),

                    SessionType = sessionType,
                    RealmSelector = realmSelector,

                    Infos = new List<CloudBlobContainer>()
                };

                // Validate data container exists
                if (!sessionInfo.Data.Exists())
                {
                    // This overload never creates a realm; a missing data container ends the
                    // start, and the Exists call also loads the properties and metadata read
                    // below.
                    throw new Exception(string.Format(Exceptions.DataContainerDoesNotExist, sessionInfo.Data.Name));
                }

                // Check if this run can be performed
                if (sessionType == CloudEnums.SessionType.RetentionTest && sessionInfo.Retention.Exists() && sessionInfo.Retention.Properties != null && sessionInfo.Retention.Properties.LeaseState == LeaseState.Leased)
                {
                    // Only RetentionTest checks the retention lease; other types may start while a
                    // retention holds it, but a retention session also holds the data lease, which
                    // the next check catches.
                    throw new CloudOperationAlreadyRunningException(
                        string.Format(Exceptions.ThereIsaRetentionAlreadyRunningOnContainer, sessionInfo.Retention.Name),
                        CloudEnums.OperationAlreadyRunningReason.RetentionRunning);
                }

                if (sessionInfo.Data.Properties != null && sessionInfo.Data.Properties.LeaseState == LeaseState.Leased)
                {
                    throw new CloudOperationAlreadyRunningException(
                        string.Format(Exceptions.DataContainerAlreadyLeased, sessionInfo.Data.Name),
                        CloudEnums.OperationAlreadyRunningReason.RetentionRunning);
                }

                // Acquiring the lease on the data
                sessionInfo.Data.AcquireLease(leaseTime, sessionId.ToString());
                // From here this session holds the data lease, so a VM start in this realm sees
                // the data container as leased and fails with RetentionRunning.
                Logger(MethodBase.GetCurrentMethod(), $"Lease for data container {sessionInfo.Data.Name} acquired");

                // RealmId comes from the metadata the earlier Exists call loaded; a missing key
                // throws and the start fails.
                var dataRealmId = new Guid(sessionInfo.Data.Metadata[nameof(AzureConstants.DataMetadataKeys.RealmId)]);
                exceptionMetadata.SafeAdd("realmId", dataRealmId.ToString());
                sessionInfo.RealmId = dataRealmId;

                // If RetentionTest, create containers for data and lease
                if (sessionType == CloudEnums.SessionType.RetentionTest)
                {
                    // This Exists is a fresh request whose result only chooses the log message.
                    Logger(MethodBase.GetCurrentMethod(), !sessionInfo.Retention.Exists() ? $"Info container {sessionInfo.Retention.Name} does not exist" : $"Info container {sessionInfo.Retention.Name} already exists");

                    // Metadata is put on the reference first so a newly created retention
                    // container gets it at creation, then written again below for one that already
                    // existed.
                    sessionInfo.Retention.SetupRealmMetadata(dataRealmId, realmSelector);
                    var retentionContainerCreated = sessionInfo.Retention.CreateIfNotExists();
                    exceptionMetadata.SafeAdd("retentionContainerCreated", retentionContainerCreated.ToString());
                    Logger(MethodBase.GetCurrentMethod(), $"Retention Container Created: {retentionContainerCreated}");

                    if (retentionContainerCreated)
                    {
                        Logger(MethodBase.GetCurrentMethod(), $"Retention container {sessionInfo.Retention.Name} created");
                    }
                    else
                    {
                        Logger(MethodBase.GetCurrentMethod(), $"Retention container {sessionInfo.Retention.Name} already exists");
                    }

                    // We need to make sure the data is there. In certain cases when an exception is thrown (in a
                    // multi-threaded context), CbB does StartCloudSession on remaining VMs with the old realm
                    // selector string. In this situation we execute CreateIfNotExists and the container already
                    // exists, so we never set this metadata. We therefore do it here outsude the CreateIfNotExists
                    // call.
                    sessionInfo.Retention.SetupRealmMetadata(dataRealmId, realmSelector);
                    sessionInfo.Retention.SetMetadata();
                    Logger(MethodBase.GetCurrentMethod(), $"Metadata for retention container {sessionInfo.Retention.Name} set");

                    // Same exact-version rule as the containers in the VM overload: only Version 1
                    // is accepted.
                    if (!sessionInfo.Retention.Metadata.Any()
                        || !sessionInfo.Retention.Metadata.ContainsKey(nameof(AzureConstants.DataMetadataKeys.Version))
                        || Convert.ToInt32(sessionInfo.Retention.Metadata[nameof(AzureConstants.DataMetadataKeys.Version)]) != 1)
                    {
                        throw new CloudException(Exceptions.InvalidContainerVersion);
                    }

                    // Upload realm files in case they are newer
                    sessionInfo.Retention.UploadRealmFiles(dataRealmId, realmSelector, logProvider);

                    // Acquiring the lease on the retention container.
                    sessionInfo.Retention.AcquireLease(leaseTime, sessionId.ToString());
                }

                // Whatever the session type, a retention container must exist by now; for types
                // other than RetentionTest nothing above creates it.
                if (!sessionInfo.Retention.Exists())
                {
                    throw new Exception(string.Format(Exceptions.RetentionContainerDoesNotExist, sessionInfo.Retention.Name));
                }

                // Getting the info containers and setting the Metadata/Acquiring leases
                BlobContainerUtilities.GetVirtualMachinesAndInfo(blobClient, sessionId, sessionInfo, exceptionMetadata, logProvider);

                // Registered last, with the info container list already filled, because
                // RenewCloudSession and EndCloudSession walk that list.
                sessions.TryAdd(sessionId, sessionInfo);

                return new CloudStartSessionResponse(sessionId, dataRealmId, 1);
            }
            catch (CloudOperationAlreadyRunningException)
            {
                throw;
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Resources.Exceptions.CouldNotStartRetentionSession, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Forces an immediate renewal regardless of the 40-second throttle; an unknown session or
        /// a renewal that storage rejects is wrapped as SessionCouldNotBeRenewed.
        /// </summary>
        public void RenewCloudSession(Guid sessionId)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()}
            };
            try
            {
                GetSession(sessionId, exceptionMetadata, true);
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Resources.Exceptions.SessionCouldNotBeRenewed, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Renews the leases a session holds, naming them by the session GUID. Unforced calls are
        /// throttled: with the last check at t = 0 s, a call at t = 30 s returns without any
        /// request and one at t = 45 s stamps the time and renews, keeping renewals inside the
        /// 60-second lease as long as calls keep coming. The stamp is written before the requests,
        /// so after a failed renewal the next unforced retry waits another 40 seconds.
        /// </summary>
        private void RenewCloudSession(Guid sessionId, SessionInfo sessionInfo, Dictionary<string, string> exceptionMetadata, bool forceRenewal = false)
        {
            exceptionMetadata.SafeAdd("sessionType", sessionInfo.SessionType.ToString());
            exceptionMetadata.SafeAdd("realmId", sessionInfo.RealmId.ToString());

            if (!forceRenewal)
            {
                if (sessionInfo.LastLeaseCheck < DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(40)))
                {
                    // Only unforced calls that pass the throttle move the stamp; forced renewals
                    // leave it untouched.
                    sessionInfo.LastLeaseCheck = DateTime.UtcNow;
                }
                else
                {
                    return;
                }
            }
            var accessCondition = new AccessCondition { LeaseId = sessionId.ToString() };
            // Renewing locks.
            if (sessionInfo.SessionType == CloudEnums.SessionType.RetentionTest)
            {
                // A retention session renews the retention and data leases first; if either
                // throws, the info containers are not renewed in this call.
                sessionInfo.Retention.RenewLease(accessCondition, Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                sessionInfo.Data.RenewLease(accessCondition, Common.GetBlobRequestOptionsWithLongExecutionTimeout());

                exceptionMetadata.SafeAdd("retentionSessionInfo", sessionInfo.ToString());

                // Only the info containers of the same realm id are renewed.
                foreach (var info in sessionInfo.Infos)
                {
                    // RealmId is read from each reference's local metadata without a new request;
                    // a container lacking the key throws and stops the renewal, and only
                    // containers of the session's realm are renewed.
                    var vmRealmId = new Guid(info.Metadata[nameof(AzureConstants.InfoMetadataKeys.RealmId)]);
                    if (vmRealmId.Equals(sessionInfo.RealmId))
                    {
                        info.RenewLease(accessCondition, Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                    }
                }
            }
            else if (sessionInfo.SessionType == CloudEnums.SessionType.BackupOrRestore)
            {
                exceptionMetadata.SafeAdd("vmSessionInfo-renew", sessionInfo.VirtualMachineId());
                // A BackupOrRestore session holds only this one lease; any other session type
                // renews nothing.
                sessionInfo.Info.RenewLease(accessCondition, Common.GetBlobRequestOptionsWithLongExecutionTimeout());
            }
        }

        /// <summary>
        /// Keeps one previous generation of a VM file by copying it server-side to the same name
        /// with .old appended, overwriting any earlier .old copy; nothing happens when the file
        /// does not exist yet. Wait only waits for the copy request to return, and the copy status
        /// is not checked afterwards.
        /// </summary>
        private void SaveOldFile(Guid sessionId, string blobName, CloudVirtualMachineIdentifier vmIdentifier)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
                {"blobName", blobName }
            };
            try
            {
                // ExistsFile does its own session lookup, and its failures arrive already wrapped
                // as CloudException before being wrapped again as OldFileCouldNotBeSaved.
                if(!ExistsFile(sessionId, blobName, vmIdentifier))
                {
                    return;
                }

                exceptionMetadata.SafeAdd("fileExists-" + blobName, true.ToString());

                var sessionInfo = GetSession(sessionId, exceptionMetadata);

                // We don't have the VM Identifier if we are in DR so let's use the one from the session.
                if (vmIdentifier == null)
                {
                    vmIdentifier = sessionInfo.VirtualMachineIdentifier;
                }

                var vmContainer = sessionInfo.GetInfoContainer(vmIdentifier, exceptionMetadata);
                exceptionMetadata.SafeAdd("infoContainerRetrieved", true.ToString());

                var sourceFile = vmContainer.GetBlockBlobReference(blobName);
                // The .old copy sits beside the original in the same info container.
                var newFile = vmContainer.GetBlockBlobReference(blobName + ".old");

                Logger(MethodBase.GetCurrentMethod(), $"Copying {blobName} using Session ID {sessionId} to {blobName}.old");
                exceptionMetadata.SafeAdd("copyingToOld", true.ToString());
                newFile.StartCopyAsync(sourceFile).Wait();
                Logger(MethodBase.GetCurrentMethod(), $"{blobName}.old copied");
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.OldFileCouldNotBeSaved, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Uploads one VM-level file into the VM's info container and records it in FilesTable.
        /// Each retry seeks back to the start position so a partial attempt is fully redone, and
        /// the watchdog token passed to the upload lets a stalled attempt be cancelled. With
        /// compareMd5 the local MD5 is compared with the ContentMD5 the service reports after the
        /// upload; a mismatch throws InvalidDataException after the blob has already been replaced,
        /// and no FilesTable row is written then.
        /// </summary>
        private void UploadFile(Guid sessionId, string blobName, Stream uploadResultStream, CloudVirtualMachineIdentifier vmIdentifier, Categories fileType, DateTime? version = null, bool compareMd5 = false)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
                {"blobName", blobName }
            };

            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);

                // We dont have the VM Identifier if we are in DR so let's use the one from the session.
                if (vmIdentifier == null)
                {
                    vmIdentifier = sessionInfo.VirtualMachineIdentifier;
                }

                var vmContainer = sessionInfo.GetInfoContainer(vmIdentifier, exceptionMetadata);

                Logger(MethodBase.GetCurrentMethod(), $"Uploading {blobName} using Session ID {sessionId}");
                exceptionMetadata.SafeAdd("vmSessionInfo", sessionInfo.VirtualMachineId(vmIdentifier, vmContainer));

                string providedMd5 = null;
                if (compareMd5)
                {
                    providedMd5 = uploadResultStream.CalculateMd5HashBase64();
                    // Hashing reads the stream to its end, so it is rewound to 0, not to where it
                    // started; 0 then becomes the start position saved below for retries.
                    uploadResultStream.Position = 0;
                }

                var blockBlob = vmContainer.GetBlockBlobReference(blobName);
                var initialPosition = uploadResultStream.Position;

                fileRetryManager.ExecuteWithRetries(_ =>
                {
                    uploadResultStream.Seek(initialPosition, SeekOrigin.Begin);
                    // Each attempt gets its own watchdog with the short execution limit, while
                    // fileRetryManager itself was built with the long limit.
                    AzureStorageWatchdog.Execute(AzureConstants.ShortMaxExecutionTime, logProvider, watchdog =>
                    {
                        // The decorator is not disposed here; the caller's stream is reused by
                        // every attempt.
                        var notifyingStream = new ProgressDecoratorStream(uploadResultStream, watchdog, false);
                        blockBlob.UploadFromStreamAsync(notifyingStream, Common.GetAccessCondition(),
                            Common.GetBlobRequestOptionsWithLongExecutionTimeout(), null, watchdog.Token).Wait();
                    });
                }, "An error occurred while uploading file");

                Logger(MethodBase.GetCurrentMethod(), $"Blob {blobName} using Session ID {sessionId} uploaded");

                if (compareMd5)
                {
                    blockBlob.FetchAttributes(Common.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                    // Both values are Base64 MD5 strings and ContentMD5 comes from the attributes
                    // just fetched, so identical content gives identical strings.
                    if (providedMd5 != blockBlob.Properties.ContentMD5)
                    {
                        throw new InvalidDataException(string.Format(Exceptions.ChecksumMismatchForBlob, blockBlob));
                    }
                }

                // The FilesTable key is containerName|identifier; an info container c1 and a VM
                // whose text is v1 give c1|v1. version is null for the lifetime and backup-data
                // files and the UTC version time for mapping and config files.
                var identifier = vmContainer.Name + "|" + vmIdentifier;
                sessionInfo.FilesTable.SetFileChecksum(identifier, blobName, blockBlob.Properties.ContentMD5, version, fileType, vmIdentifier, logProvider);
                Logger(MethodBase.GetCurrentMethod(), $"File {blobName} with identifier: {identifier} using Session ID {sessionId} set with checksum {blockBlob.Properties.ContentMD5}");
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.FileCouldNotBeUploaded, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Downloads a VM file into the caller's stream starting at its current position. Failures
        /// are retried by fileRetryManager under a short-limit watchdog, exactly as in UploadFile.
        /// </summary>
        private void DownloadFile(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier, string blobName, Stream downloadResult)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
                {"blobName", blobName }
            };

            if (vmIdentifier != null)
            {
                exceptionMetadata.SafeAdd("vmIdentifier", vmIdentifier.ToString());
            }

            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);
                var infoContainerToUpload = sessionInfo.GetInfoContainer(vmIdentifier, exceptionMetadata);

                // We dont have the VM Identifier if we are in DR so let's use the one from the session.
                if (vmIdentifier == null)
                {
                    vmIdentifier = sessionInfo.VirtualMachineIdentifier;
                    exceptionMetadata.SafeAdd("vmIdentifier", vmIdentifier.ToString());
                }

                var blockBlob = infoContainerToUpload.GetBlockBlobReference(blobName);
                // Captured before the first attempt; every retry seeks back here so a partial
                // earlier attempt is overwritten rather than appended to.
                var offset = downloadResult.Position;

                fileRetryManager.ExecuteWithRetries(_ =>
                {
                    downloadResult.Seek(offset, SeekOrigin.Begin);
                    AzureStorageWatchdog.Execute(AzureConstants.ShortMaxExecutionTime, logProvider, watchdog =>
                    {
                        var notifyingStream = new ProgressDecoratorStream(downloadResult, watchdog, false);
                        blockBlob.DownloadToStreamAsync(notifyingStream, Common.GetAccessCondition(),
                            Common.GetBlobRequestOptionsWithLongExecutionTimeout(), null, watchdog.Token).Wait();
                    });
                }, "An error occurred while downloading file");
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.FileCouldNotBeDownloaded, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Deletes the mapping database of one version and the config file FilesTable names for
        /// that version; both go through DeleteFile, which also removes their FilesTable rows. The
        /// first deletion that fails stops the method.
        /// </summary>
        public void DeleteMappingsAndConfigs(Guid sessionId, DateTime timestamp, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()}
            };

            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);
                var infoContainer = sessionInfo.GetInfoContainer(vmIdentifier, exceptionMetadata);

                // We dont have the VM Identifier if we are in DR so let's use the one from the session.
                if (vmIdentifier == null)
                {
                    vmIdentifier = sessionInfo.VirtualMachineIdentifier;
                }

                var identifier = infoContainer.Name + "|" + vmIdentifier;

                // Converted before building the name so local and UTC inputs for the same instant
                // give the same blob name; a DateTime of Unspecified kind is treated as local by
                // ToUniversalTime.
                timestamp = timestamp.ToUniversalTime();
                // K prints Z for a UTC value, so a version at 13:05:09 UTC yields a name ending in
                // T130509Z.altdb.altc.
                var fileName = $"Map{timestamp:yyyyMMdd'T'HHmmssK}.altdb.altc";
                Logger(MethodBase.GetCurrentMethod(), $"Deleting mapping file with version timestamp {timestamp:s} for session {sessionId} filename {fileName}");
                DeleteFile(sessionId, fileName, vmIdentifier);

                // The config blob's name is looked up in FilesTable by identifier and timestamp
                // because config names also contain a cfgId that this method does not receive.
                var rowKey = sessionInfo.FilesTable.GetConfigKeyName(identifier, timestamp);
                Logger(MethodBase.GetCurrentMethod(), $"Deleting config file with version timestamp {timestamp:s} with row key: {rowKey} for session id {sessionId}");
                DeleteFile(sessionId, rowKey, vmIdentifier);
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.MappingDatabasesAndConfigurationFilesCouldNotBeDeleted, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Checks one blob in the VM's info container: a missing blob gives false, while an unknown
        /// session or a failed request throws, wrapped as CouldNotCheckWhetherFileExists.
        /// </summary>
        public bool ExistsFile(Guid sessionId, string blobName, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
                {"blobName", blobName }
            };

            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);
                var container = sessionInfo.GetInfoContainer(vmIdentifier, exceptionMetadata);

                // We dont have the VM Identifier if we are in DR so let's use the one from the session.
                if (vmIdentifier == null)
                {
                    vmIdentifier = sessionInfo.VirtualMachineIdentifier;
                }

                Logger(MethodBase.GetCurrentMethod(), $"Checking if blob {blobName} for session {sessionId} of type {sessionInfo.SessionType} exists");
                exceptionMetadata.SafeAdd("vmSessionInfo", sessionInfo.VirtualMachineId(vmIdentifier, container));
                return container.GetBlockBlobReference(blobName).Exists(Common.GetBlobRequestOptionsWithLongExecutionTimeout());
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.CouldNotCheckWhetherFileExists, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Removes the FilesTable row first and the blob second; if the table deletion throws, the
        /// blob stays. A missing blob is not an error, and deleted records whether one was actually
        /// removed.
        /// </summary>
        private void DeleteFile(Guid sessionId, string blobName, CloudVirtualMachineIdentifier vmIdentifier)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
                {"blobName", blobName }
            };
            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);

                // We dont have the VM Identifier if we are in DR so let's use the one from the session.
                if (vmIdentifier == null)
                {
                    vmIdentifier = sessionInfo.VirtualMachineIdentifier;
                }

                var vmContainer = sessionInfo.GetInfoContainer(vmIdentifier, exceptionMetadata);
                Logger(MethodBase.GetCurrentMethod(), $"Deleting blob {blobName} for session {sessionId} of type {sessionInfo.SessionType}");
                exceptionMetadata.SafeAdd("vmSessionInfo", sessionInfo.VirtualMachineId(vmIdentifier, vmContainer));
                var fileToRemove = vmContainer.GetBlockBlobReference(blobName);

                var vmId = vmContainer.Name + "|" + vmIdentifier;
                sessionInfo.FilesTable.DeleteFileChecksum(vmId, blobName, logProvider);
                Logger(MethodBase.GetCurrentMethod(), $"{blobName} for session {sessionId} of type {sessionInfo.SessionType} deleted from table");

                // IncludeSnapshots deletes the blob's snapshots with it; Azure refuses to delete a
                // blob that has snapshots unless this option is given.
                var deleted = fileToRemove.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots, Common.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                if (deleted)
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Blob {blobName} for session {sessionId} of type {sessionInfo.SessionType} deleted");
                }
                exceptionMetadata.SafeAdd("deleted", deleted.ToString());
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.FileCouldNotBeDeleted, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Mapping files are named by their version time in UTC, so local and UTC inputs for the
        /// same instant check the same blob; the log line shows the time before conversion.
        /// </summary>
        public bool ExistsMappingDb(Guid sessionId, DateTime versionTimeStamp, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Checking mapping file with version timestamp {versionTimeStamp:s} for session {sessionId} exists");
            versionTimeStamp = versionTimeStamp.ToUniversalTime();
            var fileName = $"Map{versionTimeStamp:yyyyMMdd'T'HHmmssK}.altdb.altc";
            return ExistsFile(sessionId, fileName, vmIdentifier);
        }

        /// <summary>
        /// The stream receives the file at its current position; see DownloadFile for how retries
        /// handle partial data.
        /// </summary>
        public void DownloadMappingDb(Guid sessionId, DateTime versionTimeStamp, Stream downloadResult, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Downloading mapping file with version timestamp {versionTimeStamp:s} for session {sessionId}");
            versionTimeStamp = versionTimeStamp.ToUniversalTime();
            var fileName = $"Map{versionTimeStamp:yyyyMMdd'T'HHmmssK}.altdb.altc";
            DownloadFile(sessionId, vmIdentifier, fileName, downloadResult);
        }

        /// <summary>
        /// The UTC version time is also passed to UploadFile so the FilesTable row carries it along
        /// with the checksum.
        /// </summary>
        public void UploadMappingDb(Guid sessionId, DateTime versionTimeStamp, Stream stream, bool compareMd5 = false, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Uploading mapping file with version timestamp {versionTimeStamp:s} for session {sessionId}");
            versionTimeStamp = versionTimeStamp.ToUniversalTime();
            var fileName = $"Map{versionTimeStamp:yyyyMMdd'T'HHmmssK}.altdb.altc";
            UploadFile(sessionId,
                fileName,
                stream,
                vmIdentifier,
                Categories.MappingDb,
                version: versionTimeStamp,
                compareMd5: compareMd5);
        }

        /// <summary>
        /// Only the named blob and its FilesTable row are removed; the version's config file is
        /// left for DeleteConfigFile or DeleteMappingsAndConfigs.
        /// </summary>
        public void DeleteMappingDb(Guid sessionId, DateTime versionTimeStamp, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Deleting mapping file with version timestamp {versionTimeStamp:s} for session {sessionId}");
            versionTimeStamp = versionTimeStamp.ToUniversalTime();
            var fileName = $"Map{versionTimeStamp:yyyyMMdd'T'HHmmssK}.altdb.altc";
            DeleteFile(sessionId, fileName, vmIdentifier);
        }

        /// <summary>
        /// The lifetime database has one fixed blob name in each VM's info container.
        /// </summary>
        public bool ExistsLifetimeDb(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Checking if lifetime file for session {sessionId} exists");
            return ExistsFile(sessionId, "Lifetime.altdb.altc", vmIdentifier);
        }

        /// <summary>
        /// Without an identifier, the session's own VM is used, which suits sessions started for a
        /// single VM.
        /// </summary>
        public void DownloadLifetimeDb(Guid sessionId, Stream downloadResult)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Downloading lifetime file for session {sessionId}");
            DownloadFile(sessionId, null, "Lifetime.altdb.altc", downloadResult);
        }

        public void DownloadLifetimeDb(Guid sessionId, Stream downloadResult, CloudVirtualMachineIdentifier vmIdentifier)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Downloading lifetime file for session {sessionId} for vm identifier: {vmIdentifier}");
            DownloadFile(sessionId, vmIdentifier, "Lifetime.altdb.altc", downloadResult);
        }

        /// <summary>
        /// The current lifetime file is copied to .old before it is overwritten, keeping one
        /// earlier generation; if that copy fails, the upload does not happen.
        /// </summary>
        public void UploadLifetimeDb(Guid sessionId, Stream stream, bool compareMd5 = false, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Copying lifetime file to old for session {sessionId}");
            SaveOldFile(sessionId, "Lifetime.altdb.altc", vmIdentifier);
            
            Logger(MethodBase.GetCurrentMethod(), $"Uploading lifetime file for session {sessionId}");
            UploadFile(sessionId,
                "Lifetime.altdb.altc",
                stream,
                vmIdentifier,
                Categories.LifetimeDb,
                compareMd5: compareMd5);
        }

        /// <summary>
        /// The .old copy made by UploadLifetimeDb is not deleted here.
        /// </summary>
        public void DeleteLifetimeDb(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Deleting lifetime file for session {sessionId}");
            DeleteFile(sessionId, "Lifetime.altdb.altc", vmIdentifier);
        }

        /// <summary>
        /// BackupData.dat is also the blob GetRealmsForVirtualMachines requires before offering a
        /// VM for restore.
        /// </summary>
        public bool ExistsBackupData(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Checking if backup data file for session {sessionId} exists");
            return ExistsFile(sessionId, "BackupData.dat", vmIdentifier);
        }

        public void DownloadBackupData(Guid sessionId, Stream downloadResult, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Downloading backup data file for session {sessionId}");
            DownloadFile(sessionId, vmIdentifier, "BackupData.dat", downloadResult);
        }

        /// <summary>
        /// Like the lifetime file, backup data is first copied to BackupData.dat.old, and a failed
        /// copy stops the upload.
        /// </summary>
        public void UploadBackupDataDb(Guid sessionId, Stream stream, bool compareMd5 = false, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Copying backup data file to old for session {sessionId}");
            SaveOldFile(sessionId, "BackupData.dat", vmIdentifier);

            Logger(MethodBase.GetCurrentMethod(), $"Uploading backup data file for session {sessionId}");
            UploadFile(sessionId,
                        "BackupData.dat",
                        stream,
                        vmIdentifier,
                        Categories.BackupData,
                        compareMd5: compareMd5);
        }

        /// <summary>
        /// Deleting this blob also stops GetRealmsForVirtualMachines from listing the VM's realm.
        /// </summary>
        public void DeleteBackupDataDb(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Deleting backup data file for session {sessionId}");
            DeleteFile(sessionId, "BackupData.dat", vmIdentifier);
        }

        /// <summary>
        /// Config names put the cfgId after the UTC time: 13:05:09 UTC with cfgId a1 gives a name
        /// ending in T130509Z_a1.bin.altc.
        /// </summary>
        public bool ExistsConfigFile(Guid sessionId, DateTime versionTimeStamp, string cfgId, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Checking if config file with version timestamp {versionTimeStamp:s} with cfgId: {cfgId} for session id {sessionId} exists");
            versionTimeStamp = versionTimeStamp.ToUniversalTime();
            var fileName = $"Cfg{versionTimeStamp:yyyyMMdd'T'HHmmssK}_{cfgId}.bin.altc";
            return ExistsFile(sessionId, fileName, vmIdentifier);
        }

        public void DownloadConfigFile(Guid sessionId, DateTime versionTimeStamp, string cfgId, Stream downloadResult, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Downloading config file with version timestamp {versionTimeStamp:s} with cfgId: {cfgId} for session id {sessionId}");
            versionTimeStamp = versionTimeStamp.ToUniversalTime();
            var fileName = $"Cfg{versionTimeStamp:yyyyMMdd'T'HHmmssK}_{cfgId}.bin.altc";
            DownloadFile(sessionId, vmIdentifier, fileName, downloadResult);
        }

        /// <summary>
        /// The UTC version time goes to FilesTable with the checksum, as for mapping files, under
        /// the VmConfig category.
        /// </summary>
        public void UploadConfigFile(Guid sessionId, DateTime versionTimeStamp, string cfgId, Stream stream, bool compareMd5 = false, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Uploading config file with version timestamp {versionTimeStamp:s} with cfgId: {cfgId} for session id {sessionId}");
            versionTimeStamp = versionTimeStamp.ToUniversalTime();
            var fileName = $"Cfg{versionTimeStamp:yyyyMMdd'T'HHmmssK}_{cfgId}.bin.altc";
            UploadFile(sessionId,
                fileName,
                stream,
                vmIdentifier,
                Categories.VmConfig,
                version: versionTimeStamp,
                compareMd5: compareMd5);
        }

        public void DeleteConfigFile(Guid sessionId, DateTime versionTimeStamp, string cfgId, CloudVirtualMachineIdentifier vmIdentifier = null)
        {
            Logger(MethodBase.GetCurrentMethod(), $"Deleting config file with version timestamp {versionTimeStamp:s} with cfgId: {cfgId} for session id {sessionId}");
            versionTimeStamp = versionTimeStamp.ToUniversalTime();
            var fileName = $"Cfg{versionTimeStamp:yyyyMMdd'T'HHmmssK}_{cfgId}.bin.altc";
            DeleteFile(sessionId, fileName, vmIdentifier);
        }

        /// <summary>
        /// Uploads one block into the realm's data container under blockId, inside the block retry
        /// manager and a short-limit watchdog. Returns true when it uploaded and false when
        /// checkExistsFirstAndCompareMd5 found the block already present with matching content; a
        /// present block whose ContentMD5 differs throws InvalidDataException. The session is
        /// looked up inside each attempt, so its throttled lease renewal can run during long retry
        /// runs.
        /// </summary>
        private bool UploadBlock(Guid sessionId, string blockId, Stream stream, byte[] treatedChecksum, Dictionary<string, string> exceptionMetadata, bool checkExistsFirstAndCompareMd5 = false)
        {
            var initialStreamPos = stream.Position;
            return blockRetryManager.ExecuteWithRetries(_ =>
            {
                // Every attempt restarts from the original position because a failed attempt may
                // have consumed part of the stream.
                stream.Position = initialStreamPos;
                return AzureStorageWatchdog.Execute(AzureConstants.ShortMaxExecutionTime, logProvider, watchdog =>
                {
                    var notifyingStream = new ProgressDecoratorStream(stream, watchdog, false);
                    var blockBlob = GetSession(sessionId, exceptionMetadata).Data.GetBlockBlobReference(blockId);
                    var uploaded = false;
                    
                    // Exists also loads the blob's properties, and that ContentMD5 is what an
                    // existing block is compared with further down.
                    if (checkExistsFirstAndCompareMd5)
                    {
                        // This will cause to upload the blob if it doesn't exist.
                        if (!blockBlob.Exists())
                        {
                            uploaded = true;
                        }
                    }
                    else
                    {
                        uploaded = true;
                    }

                    exceptionMetadata.SafeAdd("upload", uploaded.ToString());

                    if (uploaded)
                    {
                        // TreatedChecksum holds the Base64 MD5 of the treatedChecksum bytes, not
                        // of the block data; the same metadata dictionary is also sent as user
                        // headers through the operation context.
                        if (!blockBlob.Metadata.ContainsKey("TreatedChecksum"))
                        {
                            blockBlob.Metadata.Add("TreatedChecksum", treatedChecksum.CalculateMd5HashBase64());
                        }

                        var context = new Microsoft.Azure.Storage.OperationContext()
                        {
                            UserHeaders = blockBlob.Metadata
                        };
                        
                        // Blocks use the short timeout options, whereas whole files use the long
                        // ones.
                        blockBlob.UploadFromStreamAsync(notifyingStream, Common.GetAccessCondition(),
                            Common.GetBlobRequestOptionsWithShortExecutionTimeout(), context, watchdog.Token).Wait();

                        return true;
                    }

                    // The stream is still at its starting position, so the hash covers the whole
                    // block; equal hashes mean the stored block already has this content.
                    var md5 = stream.CalculateMd5HashBase64();
                    if (md5 != blockBlob.Properties.ContentMD5)
                    {
                        throw new InvalidDataException(string.Format(Exceptions.ChecksumMismatchForBlob, blockId));
                    }

                    return false;
                });
            }, "Upload block " + blockId);
        }

        /// <summary>
        /// Wraps the array in a non-writable MemoryStream starting at 0 and delegates; any failure,
        /// including a checksum mismatch, is wrapped as BlockCouldNotBeUploaded.
        /// </summary>
        public bool UploadBlock(Guid sessionId, string blockId, byte[] data, byte[] treatedChecksum, bool checkExistsFirstAndCompareMd5 = false)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
                {"blockId", blockId },
                {"checkExistsFirstAndCompareMd5", checkExistsFirstAndCompareMd5.ToString() },
            };

            try
            {
                using (var memory = new MemoryStream(data, false))
                {
                    return UploadBlock(sessionId, blockId, memory, treatedChecksum, exceptionMetadata, checkExistsFirstAndCompareMd5);
                }
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.BlockCouldNotBeUploaded, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Downloads a block into the caller's stream; the position is captured before the first
        /// attempt and restored on each retry, so on success the stream holds exactly one copy of
        /// the block.
        /// </summary>
        public void DownloadBlock(Guid sessionId, string blockId, Stream stream)
        {
            var initialStreamPos = stream.Position;
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
                {"blockId", blockId }
            };

            try
            {
                blockRetryManager.ExecuteWithRetries(_ =>
                {
                    stream.Position = initialStreamPos;
                    AzureStorageWatchdog.Execute(AzureConstants.ShortMaxExecutionTime, logProvider, watchdog =>
                    {
                        var notifyingStream = new ProgressDecoratorStream(stream, watchdog, false);
                        var blockBlob = GetSession(sessionId, exceptionMetadata).Data.GetBlockBlobReference(blockId);
                        
                        blockBlob.DownloadToStreamAsync(notifyingStream, Common.GetAccessCondition(),
                            Common.GetBlobRequestOptionsWithShortExecutionTimeout(), null, watchdog.Token).Wait();
                    });
                }, "Download block " + blockId);
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.BlockCouldNotBeDownloaded, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Deletes one block from the data container; an absent block is not an error.
        /// </summary>
        public void DeleteBlock(Guid sessionId, string blockId)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
                {"blockId", blockId }
            };
            try
            {
                GetSession(sessionId, exceptionMetadata).Data.GetBlockBlobReference(blockId)
                    .DeleteIfExists(DeleteSnapshotsOption.None, Common.GetAccessCondition(),
                        Common.GetBlobRequestOptionsWithLongExecutionTimeout());
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.BlockCouldNotBeDeleted, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Deletes many blocks from the data container with up to 32 concurrent requests, after
        /// CreateArchiveContainer has run for the session. Absent blocks are ignored; failed
        /// deletions surface from Parallel.ForEach as an AggregateException wrapped as
        /// CouldNotRunRetentionPolicy, and blocks already deleted stay deleted.
        /// </summary>
        public void DeleteBlocks(Guid sessionId, IEnumerable<string> blockIds)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                {"sessionId", sessionId.ToString()},
            };

            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);
                sessionInfo.CreateArchiveContainer(exceptionMetadata, logProvider);

                Parallel.ForEach(blockIds,
                    new ParallelOptions {MaxDegreeOfParallelism = 32},
                    blockId =>
                    {
                        sessionInfo.Data.GetBlockBlobReference(blockId)
                            .DeleteIfExists(DeleteSnapshotsOption.None, Common.GetAccessCondition(),
                                Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                    });
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.CouldNotRunRetentionPolicy, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Reads the LastRetention.altj JSON from the session's retention container; returns null
        /// when no such blob exists yet.
        /// </summary>
        public DateTime? GetLastRetentionTime(Guid sessionId)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                { "sessionId", sessionId.ToString() }
            };

            try
            {
                var retentionBlob = GetSession(sessionId, exceptionMetadata).Retention.GetBlockBlobReference("LastRetention.altj");

                if (!retentionBlob.Exists(Common.GetBlobRequestOptionsWithLongExecutionTimeout()))
                {
                    return null;
                }

                var lastRetention = JsonSerializer.Deserialize<CloudLastRetention>(retentionBlob.DownloadText(null, Common.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout()));
                return lastRetention.LastRetentionTime;
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.LastRetentionCouldNotBeRetrieved, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Records the current UTC time as the last retention, replacing the previous record; the
        /// time stored is when this call runs.
        /// </summary>
        public void SetLastRetentionTime(Guid sessionId)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                { "sessionId", sessionId.ToString() }
            };

            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);
                var retentionBlob = sessionInfo.Retention.GetBlockBlobReference("LastRetention.altj");

                var lastSuccessfulRetention = new CloudLastRetention()
                {
                    LastRetentionTime = DateTime.UtcNow,
                };

                retentionBlob.UploadText(JsonSerializer.Serialize(lastSuccessfulRetention, false), null, Common.GetAccessCondition(), Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                
                Logger(MethodBase.GetCurrentMethod(), $"Last Successful Retention blob for data container {sessionInfo.Retention.Name} uploaded");
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.LastRetentionCouldNotBeSet, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Sets the retention days for the session's own VM; retentionDays is passed on without any
        /// range check here.
        /// </summary>
        public void UpdateRetentionPolicy(Guid sessionId, int retentionDays)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                { "sessionId", sessionId.ToString() }
            };

            try
            {
                var sessionInfo = GetSession(sessionId, exceptionMetadata);

                RetentionPoliciesTable.UpdateRetentionPolicy(sessionInfo.RetentionPoliciesTable, sessionInfo.VirtualMachineIdentifier, retentionDays);

                Logger(MethodBase.GetCurrentMethod(), $"Retention policy for VM Identifier {sessionInfo.VirtualMachineIdentifier} set");
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.FailedToUpdateRetentionPolicy, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Creates RetentionPoliciesTable when missing, then writes the policies in order; a
        /// failure stops the loop and earlier policies stay written. vmPolicies is dereferenced
        /// before the try, so null throws NullReferenceException unwrapped.
        /// </summary>
        public void UpdateRetentionPolicy(CloudAccountDetails account, List<CloudVirtualMachineRetentionPolicy> vmPolicies)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                { "vmPoliciesCount", vmPolicies.Count.ToString() },
            };

            try
            {

                var tableAccount = account.CreateTableAccountFromConnectionString();
                var tableClient = tableAccount.CreateCloudTableClient();
                var retentionPoliciesTable = tableClient.GetTableReference("RetentionPoliciesTable");

                retentionPoliciesTable.CreateIfNotExists();

                foreach (var policy in vmPolicies)
                {
                    RetentionPoliciesTable.UpdateRetentionPolicy(retentionPoliciesTable, policy.VirtualMachineIdentifier, policy.RetentionDays);

                    Logger(MethodBase.GetCurrentMethod(), $"Retention policy for VM Identifier {policy.VirtualMachineIdentifier} set");
                }
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Exceptions.FailedToUpdateRetentionPolicy, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        /// <summary>
        /// Removes the session from the map first, so it is gone even if a release then fails. A
        /// RetentionTest session releases data, retention and every info container in its list;
        /// BackupOrRestore releases only its info container; any other type releases nothing.
        /// </summary>
        public void EndCloudSession(Guid sessionId)
        {
            var exceptionMetadata = new Dictionary<string, string>()
            {
                { "sessionId", sessionId.ToString() }
            };

            try
            {
                sessions.TryRemove(sessionId, out var sessionInfo);
                exceptionMetadata.SafeAdd("sessionType", sessionInfo.SessionType.ToString());

                var leaseCondition = sessionId.GetAccessCondition();

                // For the Retention Test session we release the Data and Retention leases
                // and the leases of the info containers
                if (sessionInfo.SessionType == CloudEnums.SessionType.RetentionTest)
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Releasing leases for retention session {sessionId}");
                    exceptionMetadata.SafeAdd("retentionSessionInfo", sessionInfo.RetentionToString());

                    sessionInfo.Data.ReleaseLease(leaseCondition,
                        Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                    Logger(MethodBase.GetCurrentMethod(), $"Lease for data container {sessionInfo.Data.Name} for retention session {sessionId} released");

                    sessionInfo.Retention.ReleaseLease(leaseCondition,
                        Common.GetBlobRequestOptionsWithLongExecutionTimeout());

                    Logger(MethodBase.GetCurrentMethod(), $"Lease for retention container {sessionInfo.Retention.Name} for retention session {sessionId} released");

                    foreach (var infoContainer in sessionInfo.Infos)
                    {
                        infoContainer.ReleaseLease(leaseCondition, Common.GetBlobRequestOptionsWithLongExecutionTimeout());
                        Logger(MethodBase.GetCurrentMethod(), $"Lease for info container {infoContainer.Name} for retention session {sessionId} released");
                    }
                }
                // For Backup/Restore session we only need to release the VM info lease as we didn't get a lease
                // on the data container if we are not running a RetentionTest.
                else if (sessionInfo.SessionType == CloudEnums.SessionType.BackupOrRestore)
                {
                    Logger(MethodBase.GetCurrentMethod(), $"Releasing leases for session {sessionId}");

                    exceptionMetadata.SafeAdd("vmSessionInfo", sessionInfo.VirtualMachineId());
                    sessionInfo.Info.ReleaseLease(leaseCondition, Common.GetBlobRequestOptionsWithLongExecutionTimeout());

                    Logger(MethodBase.GetCurrentMethod(), $"Lease for info container {sessionInfo.Info.Name} for session {sessionId} released");
                }
            }
            catch (Exception e)
            {
                var cloudException = new CloudException(Resources.Exceptions.CouldNotCloseSession, e);
                cloudException.PopulateExceptionData(exceptionMetadata);
                throw cloudException;
            }
        }

        #region Dispose

        /// <summary>
        /// Releases the leases of sessions still open so they end at once instead of lapsing after
        /// up to 60 seconds.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            //taking this out of the queue.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs the release only once; sessions stay in the map, and these calls use default
        /// request options rather than the long-timeout ones used elsewhere.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                //getting rid of the handle, as it's an unmaneged resource.
                handle.Dispose();

                if (sessions != null)
                {
                    //if not closed, we have to release the leases
                    foreach (var session in sessions)
                    {
                        // The lease ID is the session GUID string, the same ID proposed when each
                        // lease was acquired.
                        var accessCondition = new AccessCondition {LeaseId = session.Key.ToString()};

                        // The retention test deals with 3 containers
                        if (session.Value.SessionType == CloudEnums.SessionType.RetentionTest)
                        {
                            var info = session.Value;
                            info.Data.ReleaseLease(accessCondition);
                            info.Retention.ReleaseLease(accessCondition);

                            foreach (var container in info.Infos)
                            {
                                container.ReleaseLease(accessCondition);
                            }
                        }
                        // The VM operation only deals with one container
                        else if (session.Value.SessionType == CloudEnums.SessionType.BackupOrRestore)
                        {
                            session.Value.Info.ReleaseLease(accessCondition);
                        }
                    }
                }
            }

            // Set even when no session was open, so later calls return at once.
            disposed = true;
        }

        /// <summary>
        /// Sends every message to the log provider's Trace with this provider and the calling
        /// method; the overload with an exception is used only when one is given.
        /// </summary>
        private void Logger(MethodBase methodBase, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logProvider.Trace(this, methodBase, message);
            }
            else
            {
                logProvider.Trace(this, methodBase, message, ex);
            }
        }

        #endregion
    }
}
