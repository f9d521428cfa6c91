/*
 * Event arguments that carry one dedup progress object to event handlers.
 */
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class DedupProgressEventArgs : EventArgs
    {
        public BaseProgressObject Progress;

        public DedupProgressEventArgs(BaseProgressObject progress)
        {
            this.Progress = progress;
        }
    }
}
