/*
 * Event arguments that carry a single Job, which is set by the constructor and can be reassigned
 * afterwards.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.Jobs
{
    public class JobEventArgs : EventArgs
    {
        public Job Job { get; set; }
        

        public JobEventArgs(Job job)
        {
            Job = job;
        }
    }
}
