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

    public enum SharesLevel
    {
        low,
        normal,
        high,
        custom,
    }

    public enum LatencySensitivitySensitivityLevel
    {
        low,
        normal,
        medium,
        high,
        custom,
    }

    public enum VirtualSCSISharing
    {
        noSharing,
        virtualSharing,
        physicalSharing,
    }

    public enum TaskInfoState
    {
        queued,
        running,
        success,
        error,
    }

    public enum HostSystemConnectionState
    {
        connected,
        notResponding,
        disconnected,
    }

    public enum VirtualMachineConnectionState
    {
        connected,
        disconnected,
        orphaned,
        inaccessible,
        invalid,
    }

    public enum VirtualDeviceConfigSpecOperation
    {
        add,
        remove,
        edit,
    }

    public enum VirtualDeviceConfigSpecFileOperation
    {
        create,
        destroy,
        replace,
    }

    public enum VirtualMachineToolsStatus
    {
        toolsNotInstalled,
        toolsNotRunning,
        toolsOld,
        toolsOk,
    }

    public enum ArrayUpdateOperation
    {
        add,
        remove,
        edit,
    }

    public enum HostInternetScsiHbaNetworkBindingSupportType
    {
        notsupported,
        optional,
        required,
    }
}
