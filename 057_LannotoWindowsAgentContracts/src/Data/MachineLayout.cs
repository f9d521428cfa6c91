/*
 * Holds a machine's physical disks sorted by an int key. The reference is readonly, but the list's
 * contents can change.
 */
using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class MachineLayout
    {
        public readonly SortedList<int, PhysicalDiskLayout> PhysicalDisks;

        public MachineLayout()
        {
            PhysicalDisks = new SortedList<int, PhysicalDiskLayout>();
        }
    }
}
