/*
 * Runs a delegate on a BackgroundWorker and hands its outcome to a callback. The caller builds a
 * task with the work delegate, optionally sets the completion callback with EndsWith and
 * subscribes to ProgressChanged, then calls Start. The work delegate receives the task itself, so
 * it can call ReportProgress. Any exception the work throws is caught and stored on a
 * BackgroundTaskCompleted object, which the generic variant also fills with the delegate's return
 * value, and that object is passed to the completion callback.
 */
using System;
using System.ComponentModel;

namespace Lannoto.Base.Utilities.Threading
{
    /// <summary>
    /// async runner - spawns a backgroundWorker to run simple tasks (like a fire-and-forget <see cref="System.Threading.Tasks.Task{TResult}"/>)
    /// </summary>
    public class BackgroundTask
    {        
        /// <summary>
        /// Read only inside Start, so assigning it after Start has no effect on the worker already
        /// running.
        /// </summary>
        public Action<BackgroundTaskCompleted> Completed { get; set; }

        private BackgroundWorker BackgroundWorker { get; set; }

        private Action<BackgroundTask> Worker { get; set; }

        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// The delegate is only stored here; nothing runs until Start.
        /// </summary>
        public BackgroundTask(Action<BackgroundTask> worker)
        {
            this.Worker = worker;
        }

        /// <summary>
        /// Returns this so that creating the task, setting the callback and starting it can be
        /// chained in one expression.
        /// </summary>
        public virtual BackgroundTask EndsWith(Action<BackgroundTaskCompleted> completed)
        {
            this.Completed = completed;
            return this;
        }

        public virtual BackgroundTask Start()
        {
            this.BackgroundWorker = new BackgroundWorker();
            // Shared by the DoWork and RunWorkerCompleted closures: the work sets Error on the
            // worker thread, and the completion handler passes the object on.
            var backgroundTaskResult = new BackgroundTaskCompleted();

            this.BackgroundWorker.DoWork += (sender, args) =>
            {
                // Because the exception is caught here, the worker's own completion arguments
                // carry no error, and the caller sees it only through backgroundTaskResult.Error.
                try
                {
                    this.Worker(this);
                }
                catch(Exception e)
                {                    
                    backgroundTaskResult.Error = e;
                }                
            };

            // Handlers are wired only if they are already set when Start runs.
            if (this.Completed != null)
            {
                this.BackgroundWorker.RunWorkerCompleted += (sender, args) =>
                {
                    this.Completed(backgroundTaskResult);
                };
            }

            if (this.ProgressChanged != null)
            {
                // BackgroundWorker.ReportProgress throws InvalidOperationException unless this
                // flag is set.
                this.BackgroundWorker.WorkerReportsProgress = true;
                this.BackgroundWorker.ProgressChanged += this.ProgressChanged;
            }

            this.BackgroundWorker.RunWorkerAsync();
            return this;
        }

        /// <summary>
        /// Forwards to the worker created by Start and is meant to be called from inside the work
        /// delegate.
        /// </summary>
        public void ReportProgress(int percentProgress, object userState = null)
        {
            this.BackgroundWorker.ReportProgress(percentProgress, userState);            
        }
    }

    /// <summary>
    /// Follows the same flow as BackgroundTask, except that the work delegate returns a value of
    /// type T, which is delivered as Result.
    /// </summary>
    public class BackgroundTask<T>
    {
        public Action<BackgroundTaskCompleted<T>> Completed { get; set; }

        private BackgroundWorker BackgroundWorker { get; set; }

        private Func<BackgroundTask<T>, T> Worker { get; set; }

        public event ProgressChangedEventHandler ProgressChanged;

        public BackgroundTask(Func<BackgroundTask<T>, T> worker)
        {
            this.Worker = worker;
        }

        public BackgroundTask<T> EndsWith(Action<BackgroundTaskCompleted<T>> completed)
        {
            this.Completed = completed;
            return this;
        }

        public virtual BackgroundTask<T> Start()
        {
            this.BackgroundWorker = new BackgroundWorker();
            var backgroundTaskResult = new BackgroundTaskCompleted<T>();
            
            this.BackgroundWorker.DoWork += (sender, args) =>
            {
                try
                {
                    // Result is assigned only if the delegate returns; if it throws, Result keeps
                    // default(T), for example 0 for int.
                    backgroundTaskResult.Result = this.Worker(this);
                    this.BackgroundWorker.Dispose();
                }
                catch (Exception e)
                {
                    backgroundTaskResult.Error = e;
                }
            };


            if (this.Completed != null)
            {
                this.BackgroundWorker.RunWorkerCompleted += (sender, args) =>
                {
                    this.Completed(backgroundTaskResult);
                };
            }

            if (this.ProgressChanged != null)
            {
                this.BackgroundWorker.WorkerReportsProgress = true;
                this.BackgroundWorker.ProgressChanged += this.ProgressChanged;
            }

            this.BackgroundWorker.RunWorkerAsync();
            return this;
        }

        public void ReportProgress(int percentProgress, object userState)
        {
            this.BackgroundWorker.ReportProgress(percentProgress, userState);
        }
    }

    /// <summary>
    /// Error stays null when the work finished without throwing.
    /// </summary>
    public class BackgroundTaskCompleted
    {
        public Exception Error { get; set; }
    }

    public class BackgroundTaskCompleted<T> : BackgroundTaskCompleted
    {
        public T Result { get; set; }
    }
}
