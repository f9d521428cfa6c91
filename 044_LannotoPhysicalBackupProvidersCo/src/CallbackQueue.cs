/*
 * Hands progress, connection-state, license and notification objects from any caller to one worker
 * thread, which passes each to the matching CoreServiceProvider broadcast method in the order
 * queued. A single shared instance is created lazily by GetInstance, and its constructor starts
 * the worker at once. QueueObject also keeps RunningJobs current from each JobProgress it sees.
 * Close stops new objects, lets the worker send what is already queued, then waits for it to end.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using System.Collections.Concurrent;
using System.Threading;

namespace Lannoto.PhysicalBackup.Providers.CoreService
{
    public class CallbackQueue
    {
        private static readonly object instanceLock = new object();
        private static CallbackQueue instance;

        private readonly Thread callbackThread;
        private readonly BlockingCollection<object> callbackQueue;
        private readonly ITraceSource logger;

        /// <summary>
        /// Holds only jobs whose latest queued status is Queued or Running, keyed by job Id.
        /// </summary>
        public ConcurrentDictionary<string, JobProgress> RunningJobs { get; }

        public static CallbackQueue GetInstance()
        {
            if (instance == null)
            {
                lock (instanceLock)
                {
                    // Checked again inside the lock so two threads that both saw null create just
                    // one instance.
                    if (instance == null)
                    {
                        instance = new CallbackQueue();
                    }
                }
            }

            return instance;
        }

        private CallbackQueue()
        {
            logger = ServiceTracing.InitTraceSource("Core", this);

            logger.Info("Creating callback queue...", this);
            callbackQueue = new BlockingCollection<object>();
            RunningJobs = new ConcurrentDictionary<string, JobProgress>();

            // A new Thread is a foreground thread by default, so it keeps running until Close
            // completes adding and the queue drains.
            callbackThread = new Thread(CallbackThread);
            callbackThread.Start();
        }

        private void CallbackThread()
        {
            while (true)
            {
                // With an infinite timeout this returns false only after CompleteAdding has been
                // called and the queue is empty, so items queued before Close are still sent.
                if (!callbackQueue.TryTake(out object objectToSend, Timeout.Infinite))
                {
                    return;
                }

                // Types are compared exactly, so subclasses and any other types are taken off the
                // queue and ignored.
                if (objectToSend.GetType() == typeof(JobProgress))
                {
                    CoreServiceProvider.SendProgressToAllClients((JobProgress)objectToSend);
                }
                else if (objectToSend.GetType() == typeof(CmcConnectionState))
                {
                    CoreServiceProvider.SendCmcConnectionStateToAllClients((CmcConnectionState)objectToSend);
                }
                else if (objectToSend.GetType() == typeof(LicenseInformation))
                {
                    CoreServiceProvider.SendLicenseChangeEventToAllClients((LicenseInformation)objectToSend);
                }
                else if (objectToSend.GetType() == typeof(NotificationDetailsBrief))
                {
                    CoreServiceProvider.SendNotificationEventToAllClients((NotificationDetailsBrief)objectToSend);
                }
            }
        }

        public void QueueObject(object objectToQueue)
        {
            if (callbackQueue.IsAddingCompleted)
            {
                logger.Warn($"Call backup queue is closed. Discarding update {objectToQueue.GetType().ToString()}...", this);
                return;
            }
            callbackQueue.Add(objectToQueue);

            if (objectToQueue.GetType() == typeof(JobProgress))
            {
                JobProgress jobProgress = (JobProgress)objectToQueue;

                // For example, job "A" queued as Running is stored, and a later update for "A"
                // with any other status removes it.
                if (jobProgress.JobStatus != JobStatus.Queued && jobProgress.JobStatus != JobStatus.Running)
                {
                    logger.Info($"Removing job {jobProgress.Id} from running jobs...", this);
                    RunningJobs.TryRemove(jobProgress.Id, out JobProgress _);
                }
                else
                {
                    RunningJobs[jobProgress.Id] = jobProgress;
                }
            }
        }

        public void Close()
        {
            logger.Info("Closing callback queue...", this);

            // Join follows CompleteAdding so Close returns only after the worker has sent every
            // queued object and exited.
            callbackQueue.CompleteAdding();
            callbackThread.Join();
        }
    }
}
