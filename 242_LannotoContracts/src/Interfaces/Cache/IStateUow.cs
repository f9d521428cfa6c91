using System;

using Lannoto.Contracts.Interfaces.Scheduler.Repositories;
namespace Lannoto.Contracts.Interfaces.Cache
{
    /// <summary>
    /// Represents the Unit of Work pattern.
    /// This allows <see cref="StateDbContext"/> to be
    /// POCO objects instead of concrete classes.
    /// 
    /// https://stackoverflow.com/a/14845637
    /// https://stackoverflow.com/a/2460202
    /// </summary>
    public interface IStateUow : IDisposable
    {
        /// <summary>
        /// Repository for the last-run state of each virtual machine per job type; its lifetime
        /// ends when this unit of work is disposed.
        /// </summary>
        IVirtualMachineStates VirtualMachineStates { get; }
    }
}
