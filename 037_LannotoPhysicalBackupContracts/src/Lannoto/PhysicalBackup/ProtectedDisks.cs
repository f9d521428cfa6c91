/*
 * Disk selection settings: BackupAllDisks starts true, and the DisksToBackup list starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup
{
    public class ProtectedDisks
    {
        public ProtectedDisks()
            : base()
        {
            BackupAllDisks = true;
            DisksToBackup = new List<string>();
        }

        public bool BackupAllDisks { get; set; }
        public List<string> DisksToBackup { get; set; }
    }
}
