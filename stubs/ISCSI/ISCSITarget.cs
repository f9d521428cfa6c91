// Stands in for ISCSI.dll: one target (an IQN) and the disks it serves, LUN n being disks[n].
using System;
using System.Collections.Generic;
using DiskAccessLibrary;

namespace ISCSI.Server
{
    public class ISCSITarget
    {
        private readonly string targetName;
        private readonly List<Disk> disks;

        /// <summary>
        /// With lannotoPrefix, stamps each LUN's device identity as "prefix#guid#lun", so the
        /// initiator's disks can be told apart.
        /// </summary>
        public Guid lannotoGuid;

        public string lannotoPrefix;

        public ISCSITarget(string targetName, List<Disk> disks)
        {
            this.targetName = targetName;
            this.disks = disks;
        }

        public string TargetName
        {
            get { return targetName; }
        }

        public List<Disk> Disks
        {
            get { return disks; }
        }
    }
}
