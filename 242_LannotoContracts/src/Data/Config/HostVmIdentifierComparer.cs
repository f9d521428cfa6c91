/*
 * Defines simple holders for combinations of cluster, host, VM and location ids, plus two ways of
 * matching them. HostVmIdentifierComparer tests the ids for a case-insensitive match; for the
 * derived type it also tests the new host id. ClusterVmIdentifier orders itself by cluster id,
 * then by VM id.
 */
using System.Collections.Generic;


namespace Lannoto.Contracts.Data.Config
{
    public class HostVmIdentifierComparer : IComparer<HostVmIdentifier>, IComparer<HostVmUpdatedHostIdentifier>
    {
        /// <summary>
        /// Returns 0 on a case-insensitive match of both ids and 1 otherwise, never a negative
        /// value, so it tells a match from a mismatch but gives no sort order. A null x, or a null
        /// id on x that the test reaches, throws NullReferenceException; a null id on y just gives
        /// 1.
        /// </summary>
        public int Compare(HostVmIdentifier x, HostVmIdentifier y)
        {
            if (x.HostId.Equals(y.HostId, System.StringComparison.OrdinalIgnoreCase)
            && x.VirtualMachineSystemId.Equals(y.VirtualMachineSystemId, System.StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// A HostVmUpdatedHostIdentifier passed through IComparer&lt;HostVmIdentifier&gt; goes to
        /// the first overload, and its NewHostId is then ignored. This overload runs only when the
        /// call is made with the derived type.
        /// </summary>
        public int Compare(HostVmUpdatedHostIdentifier x, HostVmUpdatedHostIdentifier y)
        {
            if (x.HostId.Equals(y.HostId, System.StringComparison.OrdinalIgnoreCase)
           && x.NewHostId.Equals(y.NewHostId, System.StringComparison.OrdinalIgnoreCase)
            && x.VirtualMachineSystemId.Equals(y.VirtualMachineSystemId, System.StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return 1;
        }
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

    public class ClusterVmIdentifier : System.IComparable<ClusterVmIdentifier>
    {
        public string ClusterId { get; set; }
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// Orders by cluster id, then by VM id, ignoring case; 0 when both ids match. Null ids
        /// compare equal to each other.
        /// </summary>
        public int CompareTo(ClusterVmIdentifier other)
        {
            int result = string.Compare(ClusterId, other.ClusterId, System.StringComparison.OrdinalIgnoreCase);
            return result != 0 ? result : string.Compare(VirtualMachineSystemId, other.VirtualMachineSystemId, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the two ids with a hyphen and keeps their case: ClusterId "c1" and VM id "vm7"
        /// give "c1-vm7", and a null part becomes empty, as in "-vm7".
        /// </summary>
        public override string ToString()
        {
            return this.ClusterId + "-" + this.VirtualMachineSystemId;
        }
    }

    public class ClusterHostIdentifier
    {
        public string ClusterId { get; set; }
        public string HostId { get; set; }
    }
}
