/*
 * Defines a flag enum whose Both combines Primary and Secondary, and a plain enum where Primary is
 * zero, its default value.
 */
using System;

namespace Lannoto.Store.Contracts
{
    [Flags]
    public enum BackupTargetLocationTypes
    {
        Primary     = 0x1,
        Secondary   = 0x2,
        Both        = Primary | Secondary
    }

    public enum BackupTargetTypes
    {
        Primary = 0x0,
        SecondaryLocal = 0x1,
        SecondaryRemote = 0x2
    }

}
