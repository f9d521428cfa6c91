namespace Lannoto.Providers.Proxmox.Opera.Data;

public static class BaseAllocationStatesExtensions
{
    /// <summary>
    /// What an allocation state means for reading: Data stays Data, any hole or zero flag reads
    /// as Zero.
    /// </summary>
    public static BaseAllocationStates Normalize(this BaseAllocationStates state)
    {
        return state == BaseAllocationStates.Data ? BaseAllocationStates.Data : BaseAllocationStates.Zero;
    }
}
