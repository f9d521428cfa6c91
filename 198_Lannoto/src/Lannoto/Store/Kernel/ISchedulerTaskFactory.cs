/*
 * Creates tasks keyed by T, optionally left unstarted, and continuations after one task or after
 * all tasks of a set, each with the usual task options.
 */
using System;
using System.Threading.Tasks;
namespace Lannoto.Store.Kernel
{
    public interface ISchedulerTaskFactory<in T>
    {
        Task CreateTask(T key, Action action, TaskCreationOptions creationOptions = TaskCreationOptions.None, bool startTask = true);
        Task CreateContinueWith(Task antecedentTask, Action<Task> continuationAction, TaskContinuationOptions continuationOptions = TaskContinuationOptions.None);
        Task CreateContinueWhenAll(Action<Task[]> continuationAction, TaskContinuationOptions continuationOptions, params Task[] antecedentTasks);
    }
}
