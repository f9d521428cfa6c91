/*
 * Event data for a running job; the constructor makes it visible and supplies an empty Progress,
 * so handlers can set the percentage and message without creating one.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class JobProgress : EventArgs
    {
        public JobProgress()
        {
            Progress = new Progress();
            Visible = true;
        }

        public string Id { get; set; }

        public JobOperationTypes JobOperationType { get; set; }

        public bool AllowAbort { get; set; }

        public bool Visible { get; set; }

        public Progress Progress { get; set; }

        public bool Cancelled { get; set; }

        public JobStatus JobStatus { get; set; }
    }
}
