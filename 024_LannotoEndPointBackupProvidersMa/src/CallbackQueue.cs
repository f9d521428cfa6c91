using System;
using System.Collections.Concurrent;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    public class AgentNotification
    {
        public AgentNotifType AgentNotifType { get; set; }
        public string AgentId { get; set; }
        public object NotifData { get; set; }
    }

    /// <summary>
    /// Queue to hold things that should be trigerred as a ServiceCallback as soon as possible,
    /// and without thinking about the context.
    /// </summary>
    public class CallbackQueue
    {
        private readonly Thread callbackThread;
        private readonly BlockingCollection<AgentNotification> callbackQueue;
        private readonly ITraceSource logger;

        // maximum number of retries in Close(), if queue is not completed until closeTimeout
        private readonly int closeMaxRetries = 20;
        // timeout in Close() to wait until queue is completed
        private readonly TimeSpan closeTimeout = TimeSpan.FromSeconds(10);

        public CallbackQueue()
        {
            logger = ServiceTracing.InitTraceSource("Core");
            logger.Info("Creating callback queue...", this);
            callbackQueue = new BlockingCollection<AgentNotification>();
            callbackThread = new Thread(CallbackThread);
            callbackThread.Start();
        }

        private void CallbackThread()
        {
            while (true)
            {
                AgentNotification agentNotification;
                // A timeout of -1 blocks until an item arrives, and returns false only once adding
                // is complete and the queue is empty, which ends the thread.
                if (!callbackQueue.TryTake(out agentNotification, -1))
                {
                    return;
                }

                // Items are sent one at a time on this thread, so notifications go out in the
                // order they were queued.
                EndpointManagerService.SendAgentNotification(agentNotification);
            }
        }
        
        public void QueueObject(AgentNotification agentNotification)
        {
            // After Close() has called CompleteAdding, Add throws InvalidOperationException.
            callbackQueue.Add(agentNotification);
        }

        public void Close()
        {
            var retries = 0;
            logger.Info("Closing callback queue...", this);
            // marks queue as complete; no further additions possible
            callbackQueue.CompleteAdding();

            // wait until queue is empty
            while (!callbackQueue.IsCompleted && retries < closeMaxRetries)
            {
                logger.Info($"Number of items left on call back queue {callbackQueue.Count}", this);
                logger.Info($"Callback queue not yet empty, waiting: {closeTimeout} retry attempt {retries} out of {closeMaxRetries}", this);
                Thread.Sleep(closeTimeout);
                retries++;
            }

            // stop thread
            callbackThread.Join();
            logger.Info("Callback queue closed...", this);
        }
    }
}
