/*
 * Compares host-and-VM identifier records for equality only, matching their string ids ordinally
 * and ignoring case; any mismatch yields 1, so the result tells equal from not equal and gives no
 * ordering.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    public class HostVmIdentifierComparer : IComparer<HostVmIdentifier>, IComparer<HostVmUpdatedHostIdentifier>
    {
        public int Compare(HostVmIdentifier x, HostVmIdentifier y)
        {
            if (x.HostId.Equals(y.HostId, StringComparison.OrdinalIgnoreCase)
                && x.VirtualMachineSystemId.Equals(y.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return 1;
        }

        public int Compare(HostVmUpdatedHostIdentifier x, HostVmUpdatedHostIdentifier y)
        {
            // NewHostId also takes part, so two updates with the same host and VM but different
            // new hosts compare as 1.
            if (x.HostId.Equals(y.HostId, StringComparison.OrdinalIgnoreCase)
                && x.NewHostId.Equals(y.NewHostId, StringComparison.OrdinalIgnoreCase)
                && x.VirtualMachineSystemId.Equals(y.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return 1;
        }
    }
}
