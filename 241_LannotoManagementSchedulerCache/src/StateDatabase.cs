/*
 * Holds the in-memory list of virtual machine states, which starts empty and can be replaced
 * through the setter.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Management.Scheduler.Cache
{
    public class StateDatabase : IStateDatabase
    {
        public StateDatabase()
        {
            this.VirtualMachineStates = new List<VirtualMachineState>();
        }

        public List<VirtualMachineState> VirtualMachineStates { get; set; }
    }
}
