/*
 * Plain enum of virtual machine states; Saved is 0, the default.
 */
namespace Lannoto.Contracts.Data.HostManagement
{
    public enum VirtualMachineState
    {
        Saved,
        TurnedOff,
        Running,
        ErrorState,
        Starting
    }
}
