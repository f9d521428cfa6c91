// Stands in for ISCSI.dll (its earlier API, namespace ISCSI): one target (an IQN), the disks it
// serves (LUN n being disks[n]) and the initiator addresses it accepts (none listed: any).
using System.Collections.Generic;
using System.Net;
using DiskAccessLibrary;

namespace ISCSI
{
    public class ISCSITarget
    {
        public ISCSITarget(string targetName, List<Disk> disks, IPAddress[] allowedInitiators)
        {
            TargetName = targetName;
            Disks = disks;
            AllowedInitiators = allowedInitiators ?? new IPAddress[0];
        }

        public string TargetName { get; }

        public List<Disk> Disks { get; }

        public IPAddress[] AllowedInitiators { get; }
    }
}
