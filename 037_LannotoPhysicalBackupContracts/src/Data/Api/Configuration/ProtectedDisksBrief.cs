/*
 * Selects either all disks or a chosen list; a new instance starts with an empty, non-null
 * DisksToBackup.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class ProtectedDisksBrief
    {
        public ProtectedDisksBrief()
        {
            DisksToBackup = new List<ProtectDiskBrief>();
        }

        public bool BackupAllDisks { get; set; }
        public List<ProtectDiskBrief> DisksToBackup { get; set; }
    }
}
