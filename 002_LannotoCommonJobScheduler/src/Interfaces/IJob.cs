/*
 * Declares a job's contract, in which the object that DoWork returns is what Completed receives.
 */
namespace Lannoto.Common.JobScheduler.Interfaces {
    internal interface IJob {
        void Start();
        object DoWork();
        void Completed(object resultObj);
        bool CanRunConcurrently();
        void AbortJob();
        bool ShouldQueue();
    }
}
