/*
 * Lists disks together with their protection state; the list is never initialized here, so it
 * starts null.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class ProtectedDisksInfo
    {
        public bool AllDisksBackedUp { get; set; }

        public List<ProtectedDisk> ProtectedDisks { get; set; }
    }
}
