/*
 * Progress event data for a job, with a subtype that adds the endpoint and machine it ran on.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    /// <summary>
    /// Lets data contract serialization accept an EpmJobProgress where a JobProgress is declared.
    /// </summary>
    [KnownType(typeof(EpmJobProgress))]
    public class JobProgress : EventArgs
    {
        /// <summary>
        /// New instances start visible and with a non-null Progress, so handlers can set its fields
        /// without a null check.
        /// </summary>
        public JobProgress()
        {
            this.Visible = true;
            this.Progress = new Progress();
        }

        public bool Visible { get; set; }

        public bool Cancelled { get; set; }

        public bool AllowAbort { get; set; }

        public bool ForceUpdate { get; set; }

        public string Id { get; set; }

        public Progress Progress { get; set; }

        public JobStatus JobStatus { get; set; }

        public JobOperationTypes JobOperationType { get; set; }
    }

    public class EpmJobProgress : JobProgress
    {
        public string EndpointId { get; set; }

        public string MachineName { get; set; }
    }
}
