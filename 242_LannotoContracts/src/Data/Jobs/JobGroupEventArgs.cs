using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Container for the event data
    /// </summary>
    public class JobGroupEventArgs : EventArgs
    {
        /// <summary>
        /// JobGroup being associated with the event args.
        /// </summary>
        public JobGroup JobGroup { get; set; }

        /// <summary>
        /// Contains current information about the JobGroup run
        /// </summary>
        public SortedList<Job, OperationControllerStatus> JobListStatus { get; set; }

        /// <summary>
        /// Creates a new JobGroupEventArgs object with the provided list of arguments.
        /// </summary>
        /// <param name="jobGroup">JobGroup for which the event will be run</param>
        /// <param name="jobListStatus">Job Groups current status</param>
        public JobGroupEventArgs(JobGroup jobGroup, SortedList<Job, OperationControllerStatus> jobListStatus)
        {
            // Both arguments are stored as given, with no copy and no null check, so handlers see
            // the same job group and status list the caller still holds.
            this.JobGroup = jobGroup;
            JobListStatus = jobListStatus;
        }
    }
}
