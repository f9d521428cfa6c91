/*
 * Three long-backed states numbered 7 to 9; without [Flags], these values are not meant to
 * combine.
 */
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

public enum ComboStates : long
{
    Clean = 7,
    Dirty = 8,
    Zero = 9,
}
