/*
 * Selects Auto, Direct or ManagedProcess, stored as a ushort; Auto, zero, is the default.
 */
namespace Lannoto.Contracts.Data.Vmware
{
    public enum VddkManagedProcessMode : ushort
    {
        Auto,
        Direct,
        ManagedProcess
    }
}
