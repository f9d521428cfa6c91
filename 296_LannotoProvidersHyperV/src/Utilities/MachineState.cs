namespace Lannoto.Providers.HyperV.Utilities
{
    /// <summary>
    /// Msvm_ComputerSystem.EnabledState values in root\virtualization\v2.
    /// </summary>
    public enum MachineState
    {
        Unknown = 0,
        Running = 2,
        Off = 3,
        ShuttingDown = 4,
        Saved = 6,
        Paused = 9,
        Starting = 10
    }
}
