using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    /// <summary>
    /// Run state change of a transfer, from the current state to the new one.
    /// </summary>
    public class ControlEventArgs : EventArgs
    {
        public enum State
        {
            Running,
            Started,
            Paused,
            AbortRequested,
            Abort,
            Aborting,
            Aborted,
            Cancelled
        }

        public readonly State CurrentState;
        public readonly State NewState;

        public ControlEventArgs(State currentState, State newState)
        {
            CurrentState = currentState;
            NewState = newState;
        }
    }
}
