using System.Collections.Generic;

using Lannoto.Contracts.Data.Scheduler;

namespace Lannoto.Contracts.Interfaces.Database
{
    /// <summary>
    /// Interface for Entity Framework database
    /// </summary>
    public interface IStateDatabase
    {
        #region Properties

        /// <summary>
        /// State information from the last time a job was run. <see cref="VirtualMachineState"/>
        /// </summary>
        List<VirtualMachineState> VirtualMachineStates { get; set; }

        #endregion Properties
    }
}
