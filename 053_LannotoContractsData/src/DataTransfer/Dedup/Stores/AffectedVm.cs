using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
    /// <summary>
    /// A VM whose listed versions are to be deleted from a store.
    /// </summary>
    [DataContract]
    public class AffectedVm
    {
        private List<DateTime> versions;

        #region Properties
        /// <summary>
        /// Cluster ID of the affected VM.
        /// </summary>
        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// ID of the affected VM on the host machine.
        /// </summary>
        [DataMember]
        public string VmId { get; set; }

        /// <summary>
        /// List of version timestamps that should be deleted for this VM.
        /// </summary>
        [DataMember]
        public List<DateTime> Versions
        {
            get { return versions; }
            // Every version must be a UTC DateTime, or ArgumentException is thrown. A null list
            // causes a NullReferenceException, and an empty list is accepted.
            set
            {
                if (value.TrueForAll(version => version.Kind == DateTimeKind.Utc))
                {
                    versions = value;
                }
                else
                {
                    throw new ArgumentException("value");
                }
            }
        }

        /// <summary>
        /// The host's name from the inventory.
        /// Used to backfill Host ID as it is not guaranteed to be available through the REST API
        /// (for example offline/disconnected host).
        /// </summary>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// ID of the host the affected VM belongs to.
        /// </summary>
        [DataMember]
        public string HostId { get; set; }

        /// <summary>
        /// The VM's name from the inventory.
        /// Only used when VM ID is null to allow matching by name for VMs that don't have a persistent UUID.
        /// </summary>
        [DataMember]
        public string VmName { get; set; }
        #endregion Properties

        public AffectedVm()
        {
        }

        /// <summary>
        /// Given no versions, it uses a single UTC DateTime.MinValue so that the list still passes
        /// the UTC check.
        /// </summary>
        public AffectedVm(string clusterId, string vmId) : this(clusterId, vmId, new[] {DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)})
        {
        }

        public AffectedVm(string clusterId, string vmId, params DateTime[] versions)
        {
            ClusterId = clusterId;
            VmId = vmId;
            // Assigns through the property, so the UTC check also runs for the constructor
            // arguments.
            Versions = new List<DateTime>(versions);
        }
    }
}
