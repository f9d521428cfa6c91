/*
 * Plain records that name a host, a virtual machine, a cluster or a backup location by string ids.
 * Only ClusterVmIdentifier has value equality: both ids are compared ordinally, ignoring case, and
 * its hash code matches that rule, so it works as a dictionary or set key.
 */
using System;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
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

    public class ClusterVmIdentifier : IEquatable<ClusterVmIdentifier>
    {
        public string ClusterId { get; set; }
        public string VirtualMachineSystemId { get; set; }

        public bool Equals(ClusterVmIdentifier other)
        {
            // Because == is not overloaded here, the first check compares references. Two null ids
            // count as equal, so "C1"/"vm-A" equals "c1"/"VM-a".
            return this == other || (other != null && StringComparer.OrdinalIgnoreCase.Equals(this.ClusterId, other.ClusterId)
                && StringComparer.OrdinalIgnoreCase.Equals(this.VirtualMachineSystemId, other.VirtualMachineSystemId));
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a ClusterVmIdentifier becomes null through the as cast, so
            // the result is false.
            return this.Equals(obj as ClusterVmIdentifier);
        }

        public override int GetHashCode()
        {
            // The strings are hashed case-insensitively, so ids that differ only in case, which
            // compare equal, also get the same hash code.
            return HashCode.Combine(
                this.ClusterId == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(this.ClusterId),
                this.VirtualMachineSystemId == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(this.VirtualMachineSystemId));
        }

        public override string ToString()
        {
            // Case is kept as stored, so two equal identifiers can print differently, such as
            // "C1-vm" and "c1-VM".
            return this.ClusterId + "-" + this.VirtualMachineSystemId;
        }
    }

    public class ClusterHostIdentifier
    {
        public string ClusterId { get; set; }
        public string HostId { get; set; }
    }
}
