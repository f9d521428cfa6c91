/*
 * Lightweight identifier records pair hosts, virtual machines, clusters and backup locations by
 * string ids. HostVmIdentifierComparer only tests whether two records match, ignoring case, and
 * returns 0 or 1. ClusterVmIdentifier gives a real ordering, first by cluster id and then by VM
 * id.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Protection;
using Lannoto.Contracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Never returns a negative value, so it tells a match from a mismatch but gives no sort order.
    /// A null id on x throws NullReferenceException, while a null id on y only makes the result 1.
    /// </summary>
    public class HostVmIdentifierComparer : IComparer<HostVmIdentifier>, IComparer<HostVmUpdatedHostIdentifier>
    {
        #region IComparer implementation

        public int Compare(HostVmIdentifier x, HostVmIdentifier y)
        {
            if (x.HostId.Equals(y.HostId, StringComparison.OrdinalIgnoreCase)
                && x.VirtualMachineSystemId.Equals(y.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Also requires NewHostId to match, so two records for the same host and VM that name
        /// different new hosts compare as 1.
        /// </summary>
        public int Compare(HostVmUpdatedHostIdentifier x, HostVmUpdatedHostIdentifier y)
        {
            if (x.HostId.Equals(y.HostId, StringComparison.OrdinalIgnoreCase)
                && x.NewHostId.Equals(y.NewHostId, StringComparison.OrdinalIgnoreCase)
                && x.VirtualMachineSystemId.Equals(y.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return 1;
        }
        #endregion
    }

    public class HostVmIdentifier
    {
        public string HostId { get; set; }
        public string VirtualMachineSystemId { get; set; }
    }

    public class HostVmBackupLocationIdentifier
    {
        public string HostId { get; set; }
        public string VirtualMachineSystemId { get; set; }
        public string LocationId { get; set; }
    }

    public class HostVmUpdatedHostIdentifier : HostVmIdentifier
    {
        public string NewHostId { get; set; }
    }

    public class ClusterHostVmIdentifier
    {
        public string ClusterId { get; set; }
        public string HostId { get; set; }
        public string VirtualMachineSystemId { get; set; }
    }

    public class ClusterVmIdentifier : IComparable<ClusterVmIdentifier>
    {
        public string ClusterId { get; set; }
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// Orders by cluster id, then by VM id, ignoring case; 0 when both ids match.
        /// </summary>
        public int CompareTo(ClusterVmIdentifier other)
        {
            // Comparing ("C1", "vmA") with ("c1", "VMB") finds the clusters equal, then places
            // "vmA" before "VMB", giving a negative result; string.Compare sorts a null id before
            // any non-null one.
            int result = string.Compare(ClusterId, other.ClusterId, StringComparison.OrdinalIgnoreCase);
            return result != 0 ? result : string.Compare(VirtualMachineSystemId, other.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return ClusterId + "-" + VirtualMachineSystemId;
        }
    }

    public class ClusterHostIdentifier
    {
        public string ClusterId { get; set; }
        public string HostId { get; set; }
    }
}
