using System.Collections.Generic;

using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Scheduler.Repositories
{
    /// <summary>
    /// <see cref="VirtualMachineState"/> repository methods
    /// </summary>
    public interface IVirtualMachineStates
    {
        /// <summary>
        /// Brings stored state in line with the given list, unlike Upsert, which only inserts or
        /// updates entries and leaves others untouched. Entries are keyed by cluster VM identifier
        /// and job type, so one VM can hold a separate state for each job type.
        /// </summary>
        void SyncState(List<VirtualMachineState> vmStates);

        /// <returns>Entire virtualmachinestate table from db</returns>
        List<VirtualMachineState> Get();

        /// <summary>
        /// Returns the state for this VM, given it's unique Id and cluster Id.
        /// </summary>
        VirtualMachineState Get(ClusterVmIdentifier clusterVmIdentifier, JobType jobType);

        /// <summary>
        /// Insert or update the given vm state
        /// </summary>
        void Upsert(VirtualMachineState vmState);

        /// <summary>
        /// Insert or update a list of vm states
        /// </summary>
        void Upsert(List<VirtualMachineState> vmStates);

        /// <summary>
        /// Delete a vm state entry
        /// </summary>
        void Delete(VirtualMachineState vmState);

        /// <summary>
        /// Deletes a list of vm state entries
        /// </summary>
        void Delete(List<VirtualMachineState> vmStates);
    }
}
