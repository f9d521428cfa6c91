// Stand-in for the vSphere API binding (Vim25Service): the enumerations of the data objects.
namespace Vim25Api
{
    public enum HostSystemPowerState
    {
        poweredOn,
        poweredOff,
        standBy,
        unknown,
    }

    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended,
    }

    public enum ManagedEntityStatus
    {
        gray,
        green,
        yellow,
        red,
    }
}
