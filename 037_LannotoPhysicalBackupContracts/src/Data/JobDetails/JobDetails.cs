/*
 * Error details for a job: a database error text and an exception, both null at first.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data.JobDetails
{
    public class JobDetails
    {
        public JobDetails()
        {
        }

        public string DbErrorText { get; set; }

        public Exception Exception { get; set; }
    }
}
