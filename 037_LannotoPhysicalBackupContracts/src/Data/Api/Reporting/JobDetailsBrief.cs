/*
 * Error details for a job: a database error text and an exception object, both null until set.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Reporting
{
    public class JobDetailsBrief
    {
        public JobDetailsBrief()
        {
        }

        public string DbErrorText { get; set; }

        public Exception Exception { get; set; }
    }
}
