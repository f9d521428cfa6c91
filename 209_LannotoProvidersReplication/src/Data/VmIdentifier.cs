/*
 * Identifies a VM by customer, cluster and VM id strings, with value equality and a colon-joined
 * text form used when sessions are printed.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Replication.Data
{
    public struct VmIdentifier : IEquatable<VmIdentifier>
    {
        public readonly string CustomerId;
        public readonly string ClusterId;
        public readonly string VmId;

        /// <summary>
        /// Each part must be non-null, but empty strings are accepted and nothing is trimmed.
        /// </summary>
        public VmIdentifier(string customerId, string clusterId, string vmId)
        {
            if (customerId == null)
                throw new ArgumentNullException(nameof(customerId));
            if (clusterId == null)
                throw new ArgumentNullException(nameof(clusterId));
            if (vmId == null)
                throw new ArgumentNullException(nameof(vmId));
            CustomerId = customerId;
            ClusterId = clusterId;
            VmId = vmId;
        }

        #region Implementation of IEquatable<VmIdentifier>

        public override bool Equals(object obj)
        {
            return obj is VmIdentifier && Equals((VmIdentifier) obj);
        }

        public bool Equals(VmIdentifier other)
        {
            // String == compares ordinally and case-sensitively, so ids that differ only in case
            // identify different VMs.
            return (CustomerId == other.CustomerId) && (ClusterId == other.ClusterId) && (VmId == other.VmId);
        }

        /// <summary>
        /// Mixes the three strings into the hash from a fixed seed. EqualityComparer accepts the
        /// null strings found in default(VmIdentifier).
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1217042269;
            hashCode += base.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CustomerId);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ClusterId);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(VmId);
            return hashCode;
        }

        public static bool operator ==(VmIdentifier identifier1, VmIdentifier identifier2)
        {
            return identifier1.Equals(identifier2);
        }

        public static bool operator !=(VmIdentifier identifier1, VmIdentifier identifier2)
        {
            return !(identifier1 == identifier2);
        }

        #endregion

        /// <summary>
        /// Customer "c", cluster "k" and VM "v" give "c:k:v". Parts that themselves contain ':'
        /// make the text ambiguous to split.
        /// </summary>
        public override string ToString()
        {
            return CustomerId + ":" + ClusterId + ":" + VmId;
        }
    }
}
