/*
 * Bundles the virtual machine state repository passed in at construction as one unit of work.
 */
using System;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Scheduler.Repositories;

namespace Lannoto.Management.Scheduler.Cache
{
    public class StateUow : IStateUow, IDisposable
    {
        public StateUow(IVirtualMachineStates states)
        {
            if (states == null) { throw new ArgumentNullException("states"); }
            this.VirtualMachineStates = states;
        }

        public IVirtualMachineStates VirtualMachineStates { get; }

        /// <summary>
        /// Nothing to release here, so disposing a unit of work leaves the repository and its data
        /// untouched.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
