using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using System.Collections.Concurrent;
using System.Threading;

namespace Lannoto.EndPointBackup.Providers.Manager.CoreService
{
    /// <summary>
    /// Process-wide singleton that owns one background thread draining a queue of status events to
    /// all connected clients, and a map of running jobs keyed by job id.
    /// </summary>
    public class CallbackQueueManager
    {
        private static CallbackQueueManager instance;
        private static readonly object instanceLock = new object();
        private readonly Thread callbackThread;
        private readonly BlockingCollection<object> callbackQueue;
        public ConcurrentDictionary<string, JobProgress> RunningJobs { get; }
        private readonly ITraceSource logger;

        public static CallbackQueueManager GetInstance()
        {
            // Checking again inside the lock stops two threads that both saw null from each
            // creating a queue and a second consumer thread.
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new CallbackQueueManager();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Constructor for the callback queue
        /// </summary>
        private CallbackQueueManager()
        {
            logger = ServiceTracing.InitTraceSource("Core");
            logger.Info("Creating callback queue...", this);
            callbackQueue = new BlockingCollection<object>();
            RunningJobs = new ConcurrentDictionary<string, JobProgress>();
            // The thread starts in the constructor, so the first GetInstance call also starts
            // delivery.
            callbackThread = new Thread(CallbackThread);
            callbackThread.Start();
        }

        private void CallbackThread()
        {
            // Iteratively wait for the next item on the queue and execute the appropriate callback
            while(true)
            {
                // With an infinite timeout this only returns false once CompleteAdding has been
                // called and the queue is empty, which ends the thread after the backlog is sent.
                if (!callbackQueue.TryTake(out object callbackItem, -1))
                {
                    break;
                }

                // Determine the type of event and make the appropriate callbacks
                if(callbackItem.GetType() == typeof(CmcConnectionState))
                {
                    // Send the new CMC connection status
                    CoreServiceProviderManager.SendCmcConnectionStateToAllClients(callbackItem as CmcConnectionState);
                }
                else if(callbackItem.GetType() == typeof(LicenseInformation))
                {
                    // Send the new license status
                    CoreServiceProviderManager.SendLicenseChangeEventToAllClients(callbackItem as LicenseInformation);
                }
                else if(callbackItem.GetType() == typeof(NotificationDetailsBrief))
                {
                    // Send the new alert
                    CoreServiceProviderManager.SendNotificationEventToAllClients(callbackItem as NotificationDetailsBrief);
                }

            }
        }

        /// <summary>
        /// Every object is queued, but the consumer only dispatches the three known types, so
        /// JobProgress and anything else is taken and dropped there.
        /// </summary>
        public void QueueObject(object objectToQueue)
        {
            // Throws InvalidOperationException once Close has called CompleteAdding, and the
            // running-jobs update below is then skipped.
            callbackQueue.Add(objectToQueue);

            // Add or remove the job from the running jobs dictionary based on the status
            if(objectToQueue.GetType() == typeof(JobProgress))
            {
                JobProgress job = objectToQueue as JobProgress;
                // Running keeps the job (added or replaced by id); any other status
                // removes it, and removing an unknown id does nothing.
                if(job.JobStatus != JobStatus.Running)
                {
                    logger.Info($"Removing job {job.Id} from running jobs...", this);
                    RunningJobs.TryRemove(job.Id, out JobProgress stoppedJob);
                }
                else
                {
                    RunningJobs[job.Id] = job;
                }
            }

        }

        /// <summary>
        /// Indicate to the callback queue that all work is complete and wait for the thread to finish processing the remaining items
        /// </summary>
        public void Close()
        {
            logger.Info("Closing callback queue...", this);
            // Indicate to the callback queue that the thread should halt after processing all remaining messages
            callbackQueue.CompleteAdding();

            // Wait for the thread to finish
            callbackThread.Join();
        }
    }
}
