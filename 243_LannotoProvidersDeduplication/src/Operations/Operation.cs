/*
 * Gives data transfer operations a shared way to report progress and collect warnings. A subclass
 * assigns Progress, updates it, then calls a FireProgressEvent overload, which adjusts the values
 * and raises ProgressEvent with them. Warnings gathered during the run build up in
 * WarningMessages.
 */
namespace Lannoto.Providers.Deduplication.Operations
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Vmb.SharedContracts.Data.Controllers;

    /// <summary>
    ///     Base class for data transfer operations.
    /// </summary>
    public abstract class Operation
    {
        /// <summary>
        /// This is not set by the constructor. The two-argument FireProgressEvent dereferences it
        /// unconditionally, so it must be assigned before that overload is called.
        /// </summary>
        public BaseProgressObject Progress { get; set; }

        public List<ErrorMessage> WarningMessages { get; set; }

        public Operation()
        {
            this.WarningMessages = new List<ErrorMessage>();
        }

        public event EventHandler<DedupProgressEventArgs> ProgressEvent;

        public void FireProgressEvent()
        {
            // The delegate is copied to a local before the null check, so an unsubscribe on
            // another thread cannot turn it null between the check and the call. With no
            // subscribers, the clamping below is skipped as well.
            EventHandler<DedupProgressEventArgs> tmp = this.ProgressEvent;
            if (tmp != null)
            {
                if (this.Progress.Total == 0)
                {
                    this.Progress.ShowMarquee = true;
                }

                // Writes back into the shared Progress object. For example, Current 120 with Total
                // 100 becomes 100, so subscribers never see more than 100%.
                if (this.Progress.Current > this.Progress.Total)
                {
                    this.Progress.Current = this.Progress.Total;
                }

                tmp(this, new DedupProgressEventArgs(this.Progress));
            }
        }

        public void FireProgressEvent(long currentValue, long totalValue)
        {
            Progress.Current = currentValue;
            Progress.Total = totalValue;
            // Unlike the parameterless overload, which can only switch the marquee on, this one
            // also clears it when Total is nonzero.
            Progress.ShowMarquee = (Progress.Total == 0);
            FireProgressEvent();
        }
    }
}
