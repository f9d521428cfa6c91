namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
    /// <summary>
    /// Virtual machine state
    /// </summary>
    public enum VirtualMachineState
    {
        /// <summary>
        /// Saved
        /// </summary>
        Saved,
        /// <summary>
        /// Turned off
        /// </summary>
        TurnedOff,
        /// <summary>
        /// Turned on
        /// </summary>
        Running,
        /// <summary>
        /// Error state
        /// </summary>
        ErrorState,
        /// <summary>
        /// Starting
        /// </summary>
        Starting,
        /// <summary>
        /// Not known yet: the state before the agent has reported one
        /// </summary>
        Undefined,
        /// <summary>
        /// Running, with Hyper-V reporting a critical condition (its "Running-Critical" state)
        /// </summary>
        RunningCritical,
        // The backup agent's (259) name for a state not known yet.
        Unknown = Undefined
    }
}
