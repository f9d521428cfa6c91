/*
 * Serializable record naming one VM by cluster and VM id, with host and VM names and the version
 * times that apply to it. Both constructors with ids go through the Versions setter, so each list
 * assigned must hold only UTC times.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
    [DataContract]
    public class AffectedVm
    {
        private List<DateTime> versions;

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VmId { get; set; }

        [DataMember]
        public List<DateTime> Versions
        {
            get { return versions; }
            set
            {
                // TrueForAll is true for an empty list, so an empty list is accepted. A single
                // Local or Unspecified time rejects the whole list.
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

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string VmName { get; set; }

        public AffectedVm()
        {
        }

        /// <summary>
        /// With no versions given, the one version is DateTime.MinValue marked as UTC, which passes
        /// the setter's check.
        /// </summary>
        public AffectedVm(string clusterId, string vmId)
            : this(clusterId, vmId, DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc))
        {
        }

        public AffectedVm(string clusterId, string vmId, params DateTime[] versions)
        {
            this.ClusterId = clusterId;
            this.VmId = vmId;
            // The params array is copied into a new list, so later changes to the caller's array
            // don't reach Versions.
            this.Versions = new List<DateTime>(versions);
        }
    }
}
