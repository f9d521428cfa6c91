/*
 * Builds a collection of every VM in every realm of a repository partition, pairing each VM's
 * identifiers with its realm and folder path. GetVmsCollection selects each realm on the shared
 * RepositoryProvider before reading that realm's VMs, because both the VM lookup and the folder
 * path depend on the selected realm. VMs are found by reading the realm's tracking file and
 * keeping lifetime-database records. The original selection is not restored, so the provider is
 * left on the last realm listed.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Deduplication.Retention.Data;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Providers.Deduplication.Contracts.Retention.Data;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    public class RdfCleanupHelper
    {
        public static RetentionRealmVmsCollection GetVmsCollection(RepositoryProvider repoProvider, RepositoryProvider.BackupPartitionType backupPartitionType, string installationId, ILogProvider logger)
        {
            Guid[] realmIds = GetAllRealmIds(repoProvider, backupPartitionType, installationId, logger);
            RetentionRealmVmsCollection retentionRealmVmsCollection = new RetentionRealmVmsCollection(realmIds);
            foreach (Guid realmGuid in realmIds)
            {
                // Selecting the realm must come before GetAllVmsInRealm, which throws
                // InvalidOperationException when a different realm is selected. It must also come
                // before GetVmFolder, which uses the selected realm's path provider.
                repoProvider.SelectRealm(realmGuid);
                foreach (VirtualMachineIdentifier vmIdentifier in GetAllVmsInRealm(realmGuid, repoProvider))
                {
                    string vmFolder = repoProvider.SelectedRealmPathProvider.GetVmFolder(vmIdentifier.CustomerId, vmIdentifier.ClusterId, vmIdentifier.VmId);
                    RetentionVmDetails details = new RetentionVmDetails(new Stores.RecordBased.VmIdPayload(vmIdentifier.CustomerId, vmIdentifier.ClusterId, vmIdentifier.VmId), realmGuid, vmFolder);
                    retentionRealmVmsCollection.AddVmDetails(details);
                }
            }
            return retentionRealmVmsCollection;
        }

        private static Guid[] GetAllRealmIds(RepositoryProvider repoProvider, RepositoryProvider.BackupPartitionType backupPartitionType, string installationId, ILogProvider logger)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            Guid[] realmIds = (from x in repoProvider.GetAllRealms(backupPartitionType, installationId)
                               select x.RealmId).ToArray();
            foreach (Guid realmId in realmIds)
            {
                // Null is passed as the trace source because the method is static. One line is
                // traced per realm, and none when the partition has no realms.
                logger.Trace(null, currentMethod, "Realm ID: " + realmId);
            }
            return realmIds;
        }

        private static IList<VirtualMachineIdentifier> GetAllVmsInRealm(Guid realmGuid, RepositoryProvider repoProvider)
        {
            if (repoProvider.SelectedRealmId != realmGuid)
            {
                throw new InvalidOperationException($"RepositoryProvider selected realm : {repoProvider.SelectedRealmId}, Requried {realmGuid}");
            }
            List<VirtualMachineIdentifier> result;
            // The tracking file is opened with FileMode.Open and read-only access, so a missing
            // file throws instead of being created.
            using (Stores.Databases.TrackingFile.Locker locker = repoProvider.LockAndOpenTrackingFile(System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                // ToList runs inside the using block, so every record is read, filtered and cast
                // before the locker is disposed rather than when the result is later enumerated.
                result = (from rec in locker.UpdateAndReadAll()
                          where rec.Category == Categories.LifetimeDb
                          select rec).Select(delegate (Record x)
                          {
                              // The cast assumes every lifetime record holds a VM payload; any
                              // other shape throws InvalidCastException.
                              var payload = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)x.Payload;
                              return (VirtualMachineIdentifier)payload.Entity;
                          }).ToList();
            }
            return result;
        }
    }
}
