/*
 * Creates job workers and takes them back through Release.
 */
namespace Lannoto.Contracts.Interfaces.Managers {
    public interface IJobWorkerFactory {
        IJobWorker CreateJobWorker();
        void Release(IJobWorker jobWorker);
    }
}
