/*
 * Allocation flags backed by long: Data is 0, meaning no flag is set, and Hole|Zero combines to 3.
 */
using System;

namespace Lannoto.Providers.Proxmox.Opera.Data;

[Flags]
public enum BaseAllocationStates : long
{
    Data = 0,
    Hole = 1,
    Zero = 2,
}
