/*
 * Azure blob containers are prepared, found and cleaned up for a backup session through extension
 * methods. Archive and info containers are tagged with realm metadata, and JSON marker blobs
 * describing the realm and VM are uploaded into them. GetVirtualMachinesAndInfo scans info
 * containers by realm-derived prefix and fills the session's VM identifiers and Infos. It also
 * leases each matching container, so GetInfoContainer can later look one up by VM identity. The
 * metadata written here, such as Version "1", RealmId, ClusterId and VirtualMachineSystemId, is
 * what the scan and lookup later read and check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Lannoto.Contracts.Interfaces.Logging;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Errors;
using RenvaNor.Providers.Azure.Data;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;

namespace RenvaNor.Providers.Azure.Helpers
{
    public static class BlobContainerUtilities
    {
        /// <summary>
        /// Finds the info container for a VM among those already gathered in sessionInfo.Infos, so
        /// GetVirtualMachinesAndInfo must have filled that list first. Returns null when no
        /// container's metadata matches the identifier.
        /// </summary>
        public static CloudBlobContainer GetInfoContainer(this SessionInfo sessionInfo, CloudVirtualMachineIdentifier vmIdentifier,
            Dictionary<string, string> exceptionMetadata)
        {
            // With no VM identifier the session's single Info container is the answer, and no
            // search is done.
            if (vmIdentifier == null)
            {
                return sessionInfo.Info;
            }

            foreach (var infoContainer in sessionInfo.Infos)
            {
                string customerId = null;
                exceptionMetadata.SafeAdd($"infoContainer-{infoContainer.Name}", infoContainer.Name);
                // CustomerId is read from metadata only when the identifier being sought has one,
                // so an identifier without a customer compares against a null customer rather than
                // whatever the container stores.
                if (!string.IsNullOrEmpty(vmIdentifier.CustomerId))
                {
                    infoContainer.Metadata.TryGetValue("CustomerId", out customerId);
                }

                // ClusterId and VirtualMachineSystemId are read with the indexer, which throws if
                // a container lacks either key.
                CloudVirtualMachineIdentifier vmIdentifierToCompare = new CloudVirtualMachineIdentifier(
                    customerId, infoContainer.Metadata["ClusterId"],
                    infoContainer.Metadata["VirtualMachineSystemId"]);

                if (vmIdentifierToCompare.Equals(vmIdentifier))
                {
                    exceptionMetadata.SafeAdd($"infoContainer-{infoContainer.Name}-vmIdentifierToCompare==vmIdentifier-{vmIdentifierToCompare}", bool.TrueString);
                    return infoContainer;
                }
            }

            return null;
        }

        /// <summary>
        /// Ensures the session's archive container exists with realm metadata, then (re)uploads the
        /// realm marker blobs in either case.
        /// </summary>
        public static void CreateArchiveContainer(this SessionInfo sessionInfo,
            Dictionary<string, string> exceptionMetadata, ILogProvider logProvider)
        {
            // Exists() is a service round trip, made here only to choose the log message.
            logProvider.Log(MethodBase.GetCurrentMethod(),
                !sessionInfo.Archive.Exists()
                    ? $"Archive container {sessionInfo.Archive.Name} does not exist"
                    : $"Archive container {sessionInfo.Archive.Name} already exists");

            // Metadata is filled in before CreateIfNotExists so that a newly created container is
            // created with it.
            SetupRealmMetadata(sessionInfo.Archive, sessionInfo.RealmId, sessionInfo.RealmSelector);
            if (sessionInfo.Archive.CreateIfNotExists())
            {
                logProvider.Log(MethodBase.GetCurrentMethod(), $"Archive {sessionInfo.Archive.Name} container created");
                exceptionMetadata.SafeAdd("archiveContainerCreated",  bool.TrueString);
            }
            else
            {
                logProvider.Log(MethodBase.GetCurrentMethod(), $"Archive {sessionInfo.Archive.Name} container already exists");

                // For an existing container the metadata is pushed explicitly with SetMetadata,
                // because CreateIfNotExists sends nothing when the container is already there.
                SetupRealmMetadata(sessionInfo.Archive, sessionInfo.RealmId, sessionInfo.RealmSelector);
                sessionInfo.Archive.SetMetadata();
            }

            // upload Realm Metadata
            UploadRealmFiles(sessionInfo.Archive, sessionInfo.RealmId, sessionInfo.RealmSelector, logProvider);
        }

        /// <summary>
        /// Adds each realm metadata key only if it is absent, so values already present in the
        /// container's local Metadata are never overwritten. Version is always "1", the only
        /// version GetVirtualMachinesAndInfo accepts. Compression and EncryptionAlgo are stored as
        /// the integer value of the enum, e.g. an enum member with value 2 becomes "2".
        /// </summary>
        public static void SetupRealmMetadata(this CloudBlobContainer container, Guid realmId, CloudRealmSelector realmSelector)
        {
            if (!container.Metadata.ContainsKey("Version"))
            {
                container.Metadata.Add("Version", 1.ToString());
            }

            if (!container.Metadata.ContainsKey("RealmId"))
            {
                container.Metadata.Add("RealmId", realmId.ToString());
            }

            if (!container.Metadata.ContainsKey("DedupServiceId"))
            {
                container.Metadata.Add("DedupServiceId", realmSelector.DedupServiceId);
            }

            if (!container.Metadata.ContainsKey("Compression"))
            {
                container.Metadata.Add("Compression",
                    ((int) realmSelector.Compression).ToString());
            }

            if (!container.Metadata.ContainsKey("EncryptionAlgo"))
            {
                container.Metadata.Add("EncryptionAlgo",
                    ((int) realmSelector.EncryptionAlgo).ToString());
            }

            if (!container.Metadata.ContainsKey("KeyCheckValue"))
            {
                container.Metadata.Add("KeyCheckValue",
                    realmSelector.KeyCheckValue.ToString());
            }

            if (!container.Metadata.ContainsKey("RealmSelectorString"))
            {
                container.Metadata.Add("RealmSelectorString", realmSelector.ToString());
            }

            if (!container.Metadata.ContainsKey("EncodedPartition"))
            {
                // EncodedPartition is optional: a null or empty value leaves the key out entirely.
                if (!string.IsNullOrEmpty(realmSelector.EncodedPartition))
                {
                    container.Metadata.Add("EncodedPartition",
                        realmSelector.EncodedPartition);
                }
            }
        }

        /// <summary>
        /// Identity keys are written first and realm keys last, so an info container carries both
        /// what GetInfoContainer matches on and what the realm scan checks.
        /// </summary>
        public static void SetupInfoMetadata(this CloudBlobContainer container, Guid realmId, CloudRealmSelector realmSelector, CloudVirtualMachineIdentifier vmIdentifier)
        {
            if (!container.Metadata.ContainsKey("Version"))
            {
                container.Metadata.Add("Version", 1.ToString());
            }

            if (!container.Metadata.ContainsKey("RealmId"))
            {
                if (!string.IsNullOrEmpty(vmIdentifier.CustomerId))
                {
                    container.Metadata.Add("CustomerId", vmIdentifier.CustomerId);
                }
            }

            if (!container.Metadata.ContainsKey("RealmId"))
            {
                container.Metadata.Add("ClusterId", vmIdentifier.ClusterId);
            }

            if (!container.Metadata.ContainsKey("RealmId"))
            {
                container.Metadata.Add("VirtualMachineSystemId", vmIdentifier.VirtualMachineSystemId);
            }

            // The realm keys, Version included, are added here for info containers too.
            SetupRealmMetadata(container, realmId, realmSelector);
        }

        /// <summary>
        /// Writes two JSON blobs, the serialized realm selector and the realm ID, into the
        /// container. UploadText replaces any blob already stored under the same name, so calling
        /// this again just refreshes them.
        /// </summary>
        public static void UploadRealmFiles(this CloudBlobContainer container, Guid realmId, CloudRealmSelector realmSelector, ILogProvider logProvider)
        {
            var realmSelectorBlob = container.GetBlockBlobReference("_Realm.altj");
            realmSelectorBlob.UploadText(JsonSerializer.Serialize(realmSelector, false));
            logProvider.Log(MethodBase.GetCurrentMethod(), $"Realm selector blob for data container {container.Name} uploaded");

            var realmIdBlob = container.GetBlockBlobReference("_RealmId.altj");
            CloudRealmDetails realmSerialization = new CloudRealmDetails
            {
                RealmId = realmId.ToString()
            };
            realmIdBlob.UploadText(JsonSerializer.Serialize(realmSerialization, false));
            logProvider.Log(MethodBase.GetCurrentMethod(), $"Realm ID blob for data container {container.Name} uploaded");
        }

        /// <summary>
        /// Writes the VM details blob built from the identifier plus name and host values, then the
        /// same realm blobs as the archive container.
        /// </summary>
        public static void UploadInfoFiles(this CloudBlobContainer container, Guid realmId, CloudRealmSelector realmSelector, CloudVirtualMachineIdentifier vmIdentifier,
            string vmName, string hostId, string hostName, ILogProvider logProvider)
        {
            var vmIdBlob = container.GetBlockBlobReference("_VirtualMachineDetails.altj");
            var virtualMachineDetails = new CloudVirtualMachineDetails(vmIdentifier.CustomerId, vmIdentifier.ClusterId,
                vmIdentifier.VirtualMachineSystemId, vmName, hostId, hostName);
            vmIdBlob.UploadText(JsonSerializer.Serialize(virtualMachineDetails, false));
            logProvider.Log(MethodBase.GetCurrentMethod(), $"VM IDentifier blob for info container {container.Name} uploaded");

            // upload Realm Metadata
            UploadRealmFiles(container, realmId, realmSelector, logProvider);
        }

        /// <summary>
        /// Collects every info container whose RealmId equals the session's realm, records its VM
        /// identifier, adds it to sessionInfo.Infos and leases it. Any container with missing
        /// metadata or a version other than 1 aborts the whole scan with an exception, even if it
        /// belongs to another realm.
        /// </summary>
        public static void GetVirtualMachinesAndInfo(CloudBlobClient blobClient, Guid sessionId, SessionInfo sessionInfo,
            Dictionary<string, string> exceptionMetadata, ILogProvider logProvider)
        {
            logProvider.Log(MethodBase.GetCurrentMethod(), "Retrieving available Info Containers");
            // The prefix derived from the realm selector narrows the listing to this realm's VM
            // containers; the list is materialized so it can be counted and then iterated.
            var infoContainers = blobClient
                .ListContainers(sessionInfo.RealmSelector.ToVmContainerPrefix())
                .ToList();
            logProvider.Log(MethodBase.GetCurrentMethod(), $"{infoContainers.Count} info containers found");
            exceptionMetadata.SafeAdd("infoContainers.Count", infoContainers.Count.ToString());

            // get all containers, check all metadata, and compare with expected
            foreach (var container in infoContainers)
            {
                logProvider.Log(MethodBase.GetCurrentMethod(), "Processing info container: " + container.Name);
                // Listed containers may come back without metadata, so attributes are fetched on
                // demand before the checks below.
                if (!container.Metadata.Any())
                {
                    container.FetchAttributes();
                    logProvider.Log(MethodBase.GetCurrentMethod(), $"Info Attributes retrieved");
                }

                if (!container.Metadata.Any() || !container.Metadata.ContainsKey("RealmId"))
                {
                    throw new Exception(Resources.Exceptions.ContainerWithoutValidMetadataDetected);
                }
                if (!exceptionMetadata.ContainsKey(container.Name))
                {
                    exceptionMetadata.SafeAdd(container.Name, "Checking container version");
                }
                
                // Convert.ToInt32 throws on a non-numeric Version, so only a value of exactly 1
                // gets past this check.
                if (!container.Metadata.ContainsKey("Version") || Convert.ToInt32(container.Metadata["Version"]) != 1)
                {
                    throw new CloudException(Resources.Exceptions.InvalidContainerVersion);
                }

                // The Guid constructor throws FormatException if RealmId is not a valid GUID
                // string.
                var vmRealmId = new Guid(container.Metadata["RealmId"]);
                logProvider.Log(MethodBase.GetCurrentMethod(), $"VM Realm ID: {vmRealmId}");
                exceptionMetadata.SafeAdd($"infoContainer-{container.Name}-vmRealmId", vmRealmId.ToString());
                // Containers from other realms are skipped silently; only same-realm ones yield a
                // VM identifier and a lease.
                if (vmRealmId == sessionInfo.RealmId)
                {
                    logProvider.Log(MethodBase.GetCurrentMethod(), "VM realm ID matches Data Realm ID");
                    exceptionMetadata.SafeAdd($"infoContainer-{container.Name}-vmRealmId==dataRealmId-{vmRealmId}", bool.TrueString);
                    // we have a earler vm backup
                    container.Metadata.TryGetValue("CustomerId", out string customerId);
                    var vmIdentifier = new CloudVirtualMachineIdentifier(
                        customerId,
                        container.Metadata["ClusterId"],
                        container.Metadata["VirtualMachineSystemId"]);
                    
                    sessionInfo.VirtualMachineIdentifiers.Add(vmIdentifier);
                    logProvider.Log(MethodBase.GetCurrentMethod(), $"Added VM Identifier: {vmIdentifier}");
                    exceptionMetadata.SafeAdd($"infoContainer-{container.Name}-vmIdentifiers-{vmIdentifier}", vmIdentifier.ToString());
                    
                    // The name is derived as "vm-", the MD5 base32 hash of the realm selector
                    // string, "-", and the hash of the identifier string; here it is only logged
                    // and recorded.
                    var containerName = "vm-" + Cryptography.CalculateMd5HashBase32(sessionInfo.RealmSelector.ToString()) +
                                        "-" + Cryptography.CalculateMd5HashBase32(vmIdentifier.ToString());
                    logProvider.Log(MethodBase.GetCurrentMethod(), $"Info container name for VM Identifier {vmIdentifier} is: {containerName}");
                    exceptionMetadata.SafeAdd($"infoContainerName-{vmIdentifier}", containerName);
                    // The container joins Infos before the lease check, so it stays in the list
                    // even when the exception below is thrown.
                    sessionInfo.Infos.Add(container);
                    // A container already leased means another operation holds it; the scan stops
                    // with a dedicated exception carrying that reason.
                    if (container.Properties != null && container.Properties.LeaseState == LeaseState.Leased)
                    {
                        throw new CloudOperationAlreadyRunningException(
                            string.Format(Resources.Exceptions.InfoContainerAlreadyLeased, container.Name),
                            CloudEnums.OperationAlreadyRunningReason.InfoContainerAlreadyLeased);
                    }
                    // Takes a 60-second lease with the session ID as the proposed lease ID, so the
                    // lease can be identified with this session.
                    container.AcquireLease(TimeSpan.FromSeconds(60), sessionId.ToString());
                    logProvider.Log(MethodBase.GetCurrentMethod(), $"Lease for info container {container.Name} acquired");

                }
            }
        }
        
        /// <summary>
        /// Does nothing if the container does not exist; deletes all listed blobs, nested ones
        /// included, in parallel, at most 32 at a time.
        /// </summary>
        public static void DeleteAllBlobs(this CloudBlobContainer container)
        {
            if (container.Exists())
            {
                // A flat listing returns blobs at every depth rather than virtual directories,
                // which is why each item can be cast to CloudBlob.
                var blobs = container.ListBlobs(null, true);
                Parallel.ForEach(blobs, new ParallelOptions() {MaxDegreeOfParallelism = 32}, blob =>
                {
                    ((CloudBlob) blob).Delete();
                });
            }
        }
    }
}
