/*
 * Groups retention details per VM under a case-insensitive key built from the customer, cluster
 * and VM ids joined with '|'. One VM can have several entries, for example one per realm.
 * GetVmDetails looks entries up by the three ids, and GetRealmVms collects the VM ids belonging to
 * one realm.
 */
namespace Lannoto.Providers.Deduplication.Contracts.Retention.Data {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Lannoto.Contracts.Data.DataStructures;

    using Lannoto.Providers.Deduplication.Stores.RecordBased;

    /// <summary>
    /// A dictionary in which we store for eacheach VM its realm, working folder and last successfull backup date:
    /// </summary>
    public class RetentionRealmVmsCollection {
        public RetentionRealmVmsCollection(Guid[] realmGuids) {
            Realms = realmGuids;
        }

        // Collection of VMdetails keyed by its Vmid
        public readonly Dictionary<string, IList<RetentionVmDetails>> VmDetails = new Dictionary<string, IList<RetentionVmDetails>>(StringComparer.OrdinalIgnoreCase);
        public readonly Guid[] Realms;

        /// <summary>
        /// Creates the list the first time a key is seen and appends to it after that; duplicate
        /// entries are not checked and are added again.
        /// </summary>
        public void AddVmDetails(RetentionVmDetails details) {
            string vmid = this.GetVmKey(details.Payload);

            IList<RetentionVmDetails> realmVmDetailsList = null;
            if (!this.VmDetails.TryGetValue(vmid, out realmVmDetailsList)) {
                realmVmDetailsList = new List<RetentionVmDetails>();
                this.VmDetails.Add(vmid, realmVmDetailsList);
            }

            realmVmDetailsList.Add(details);
        }

        /// <summary>
        /// Returns null rather than an empty list when no entry exists for the VM.
        /// </summary>
        public IList<RetentionVmDetails> GetVmDetails(string customerId, string clusterId, string vmId) {
            string vmKey = this.GetVmKey(customerId, clusterId, vmId);
            IList<RetentionVmDetails> value = null;
            return this.VmDetails.TryGetValue(vmKey, out value) ? value : null;
        }

        /// <summary>
        /// For example, customer "c1", cluster "x" and VM "v" give "c1|x|v"; because the dictionary
        /// ignores case, "C1|X|V" finds the same entry.
        /// </summary>
        private string GetVmKey(VmIdPayload payload) {
            return $"{payload.CustomerId}|{payload.ClusterId}|{payload.VmId}";
        }

        private string GetVmKey(string customerId, string clusterId, string vmId) {
            return $"{customerId}|{clusterId}|{vmId}";
        }

        /// <summary>
        /// Gets vm from the collection for a given realm
        /// </summary>
        public IList<VmIdPayload> GetRealmVms(Guid realmGuid) {
            // Flattens all lists, keeps the entries whose realm matches, and returns a new list on
            // each call; the list is empty when no VM belongs to that realm.
            return
                this.VmDetails.SelectMany(
                    vmListDetails =>
                    vmListDetails.Value.Where(vmDetails => vmDetails.RealmGuid.Equals(realmGuid)).Select(s => s.Payload))
                    .ToList();
        }
    }

    public class RetentionVmDetails {
        public readonly VmIdPayload Payload;
        public readonly Guid RealmGuid;
        public readonly string VmBackupFolder;
        /// <summary>
        /// Both dates stay null until set; the constructor does not set them.
        /// </summary>
        public DateTime? LastSuccessFullMilestoneBackup { get; set; }

        public DateTime? LastSuccessFullBackup { get; set; }

        public RetentionVmDetails(VmIdPayload payload, Guid realmGuid, string vmBackupFolder) {
            this.Payload = payload;
            this.RealmGuid = realmGuid;
            this.VmBackupFolder = vmBackupFolder;
        }
    }
}
