/*
 * A dedup operation that reports progress through an event, gives its duration, and returns its
 * result with any exception through an out parameter.
 */
using System;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
    public interface IOperation
    {
        TimeSpan GetDuration();
        BaseResult GetResult(out Exception ex);

        event EventHandler<DedupProgressEventArgs> ProgressEvent;
    }
}
