/*
 * Pairs an IJobWorker with a DateTime that serves as its priority value.
 */
using System;
using Lannoto.Contracts.Interfaces.Managers;

namespace Lannoto.Contracts.Data.Jobs
{
    public class JobWorkerPriority
    {
        public DateTime Priority { get; set; }
        public IJobWorker JobWorker { get; set; }
    }
}
