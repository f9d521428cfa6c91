/*
 * Answers read-only queries across the realms stored in one S3 bucket, where each realm record is
 * a JSON RealmDetails object. GetAllRealmDetails lists the root-level realm hash keys that match
 * RealmHashPattern and reads them. When a service id is given, the code instead lists the
 * per-realm folders under that id and reads each folder's details object. For each realm it builds
 * a path provider and an S3RealmQueryProvider to inspect that realm's virtual machines and mapping
 * records. Several methods are iterators, so S3 is listed and read only while the caller
 * enumerates, and again on each new enumeration.
 */
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.S3.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.Deduplication.S3
{
    public class S3RootQueryProvider
    {
        private readonly ILogProvider logProvider;
        private readonly S3RootPathProvider rootPathProvider;
        private readonly IS3Client s3Client;

        public S3RootQueryProvider(IS3Client client, ILogProvider logger, S3RootPathProvider pathProvider)
        {
            logProvider = logger;
            rootPathProvider = pathProvider;
            s3Client = client;
        }

        private IEnumerable<string> GetAllRealmHashKeys()
        {
            // Lists keys at the bucket root that match H*.altj, the naming S3RootPathProvider
            // gives realm hash objects.
            return s3Client.ListFilesInDirectory("", S3RootPathProvider.RealmHashPattern);
        }

        public IEnumerable<RealmDetails> GetAllRealmDetails()
        {
            var realmKeys = GetAllRealmHashKeys();
            foreach (var key in realmKeys)
            {
                var objectData = s3Client.GetObjectUTF8(key, logProvider);
                // Each hash object is read and deserialized only when it is reached, so a failing
                // read surfaces partway through enumeration, after earlier realms have already
                // been yielded.
                yield return SafeJsonSerializer.DeserializeFromString<RealmDetails>(objectData);
            }
        }

        private IEnumerable<string> GetRealmDetailsForInstallation(string installationId)
        {
            // A null or empty id falls back to every realm hash key. Both branches yield keys
            // whose objects hold RealmDetails JSON, which the realm selection code writes
            // identically to the hash key and to the realm details path.
            if (string.IsNullOrEmpty(installationId))
            {
                foreach (var key in GetAllRealmHashKeys())
                {
                    yield return key;
                }
            }
            else
            {
                // Common prefixes one level under the service id, e.g. svc/realm/, each standing
                // for one realm folder.
                var realmFolderKeys = s3Client.ListCommonPrefixes($"{installationId}/", '/');
                foreach (var key in realmFolderKeys)
                {
                    // Drops the trailing delimiter, so svc/realm/ becomes svc/realm, the same
                    // folder form GetRealmFolderName builds and from which RealmDetailsPath is
                    // derived.
                    var realmPathProvider = new S3RealmPathProvider(key.Substring(0, key.Length - 1));
                    yield return realmPathProvider.RealmDetailsPath;
                }
            }
        }

        /// <summary>
        /// Get record for all virtual machines known to this dedup server
        /// </summary>
        public IEnumerable<RealmVirtualMachines> GetAllRealmsVirtualMachine(string dedupServiceId)
        {
            var realmHashKeys = GetRealmDetailsForInstallation(dedupServiceId);
            foreach (var key in realmHashKeys)
            {
                var data = s3Client.GetObjectUTF8(key, logProvider);
                var realmDetails = SafeJsonSerializer.DeserializeFromString<RealmDetails>(data);
                var identifiers = new List<EntityTimestampPayload>();
                // The path provider is rebuilt from the deserialized ids, so an empty realm id or
                // service id makes GetRealmFolderName throw ArgumentException here.
                var realmPathProvider = rootPathProvider.GetRealmPathProvider(realmDetails.DedupServiceId, realmDetails.RealmId);
                var realmQueryProvider = new S3RealmQueryProvider(s3Client, realmPathProvider);
                foreach (var vm in realmQueryProvider.GetVirtualMachinesInRealm())
                {
                    IEnumerable<Lannoto.Contracts.Deduplication.Stores.RecordBased.Record> records = realmQueryProvider.GetVmMappingFiles(vm);
                    if (records.Any())
                    {
                        // Starting from the earliest UTC time, the loop keeps the payload with the
                        // strictly latest timestamp. Ties keep the first record seen, and if no
                        // timestamp exceeds the start value, null is added for that VM.
                        var timeStamp = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
                        EntityTimestampPayload lastTimeStamp = null;
                        foreach (var mappingRecord in records)
                        {
                            // The cast throws InvalidCastException for a payload of any other
                            // type.
                            var timeStampInfo = (EntityTimestampPayload)mappingRecord.Payload;
                            var currentTimestamp = timeStampInfo.Timestamp;
                            if (timeStamp < currentTimestamp)
                            {
                                timeStamp = currentTimestamp;
                                lastTimeStamp = timeStampInfo;
                            }
                        }
                        identifiers.Add(lastTimeStamp);
                    }
                }
                // VMs with no mapping records add no identifier, so this list can be shorter than
                // the number of VMs in the realm.
                yield return new RealmVirtualMachines { RealmDetails = realmDetails, VirtualMachineIdentifiers = identifiers };
            }
        }

        /// <summary>
        ///     Search for the Realms of a Virtual Machine
        /// </summary>
        public IEnumerable<RealmDetails> GetRealmsForVirtualMachine(VirtualMachineIdentifier vm)
        {
            var realms = GetAllRealmDetails();
            foreach (var realm in realms)
            {
                var realmPathProvider = rootPathProvider.GetRealmPathProvider(realm.DedupServiceId, realm.RealmId);
                var queryProvider = new S3RealmQueryProvider(s3Client, realmPathProvider);
                // Each realm is yielded as soon as this check passes; further realms are read only
                // when the caller asks for more.
                if (queryProvider.DoesBackupdataExist(vm))
                {
                    yield return realm;
                }
            }
        }

        /// <summary>
        /// Search the Dedup Server for all the backup versions of a VM.
        /// </summary>
        /// <param name="vm"></param>
        /// <returns>IEnumerable DateTime (the timestamp of a backup version)</returns>
        public IEnumerable<DateTime> GetVirtualMachineBackupVersions(VirtualMachineIdentifier vm)
        {
            // Filled eagerly across all realms. A timestamp found in two realms appears twice, and
            // entries keep enumeration order with no sorting.
            var backupVersions = new List<DateTime>();

            var realms = GetAllRealmDetails();
            foreach (var realm in realms)
            {
                var realmPathProvider = rootPathProvider.GetRealmPathProvider(realm.DedupServiceId, realm.RealmId);
                var queryProvider = new S3RealmQueryProvider(s3Client, realmPathProvider);
                backupVersions.AddRange(queryProvider.GetVmMappingFiles(vm).Select(x => ((EntityTimestampPayload)x.Payload).Timestamp));
            }

            return backupVersions;
        }

        public IEnumerable<VirtualMachineIdentifier> ListVirtualMachines()
        {
            // The set merges VMs found in several realms, judged by VirtualMachineIdentifier
            // equality.
            var vmIds = new HashSet<VirtualMachineIdentifier>();
            var realms = GetAllRealmDetails();
            foreach (var realm in realms)
            {
                var realmPathProvider = rootPathProvider.GetRealmPathProvider(realm.DedupServiceId, realm.RealmId);
                var queryProvider = new S3RealmQueryProvider(s3Client, realmPathProvider);
                foreach (var vmId in queryProvider.GetVirtualMachinesInRealm())
                {
                    vmIds.Add(vmId);
                }
            }
            return vmIds;
        }
    }
}
