/*
 * Read-only view of one slice of a job operation: its job, a uint id, a short label, a warning
 * flag and its result.
 */
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Controllers
{
    public interface IOperationSlice
    {
        Job Job { get; }
        uint Id { get; }
        string ShortLabel { get; }
        bool HasWarnings { get; }
        BaseResult SliceResult { get; }
    }
}
