using System.Collections.Concurrent;
using System.Threading;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Manager;

namespace Lannoto.EndPointBackup.Providers.Agent.CoreService
{
    /// <summary>
    /// Process-wide queue with one thread that hands the agent's status events to the console
    /// clients in order, so that a slow client does not hold up the agent.
    /// </summary>
    public sealed class CallbackQueueAgent
    {
        static readonly object instanceLock = new object();
        static CallbackQueueAgent instance;
        readonly BlockingCollection<object> callbackQueue = new BlockingCollection<object>();
        readonly Thread callbackThread;

        CallbackQueueAgent()
        {
            callbackThread = new Thread(Deliver) { IsBackground = true, Name = "CallbackQueueAgent" };
            callbackThread.Start();
        }

        public static CallbackQueueAgent GetInstance()
        {
            lock (instanceLock)
            {
                return instance ?? (instance = new CallbackQueueAgent());
            }
        }

        /// <summary>
        /// Takes EpmConnectionState, NotificationDetailsBrief and JobProgress; other objects are
        /// dropped when their turn comes.
        /// </summary>
        public void QueueObject(object objectToQueue) => callbackQueue.Add(objectToQueue);

        /// <summary>
        /// Stops taking events; what is queued is still delivered before the thread ends.
        /// </summary>
        public void Close()
        {
            callbackQueue.CompleteAdding();
            callbackThread.Join();
        }

        void Deliver()
        {
            foreach (object item in callbackQueue.GetConsumingEnumerable())
            {
                switch (item)
                {
                    case EpmConnectionState epmConnectionState:
                        CoreServiceProviderAgent.SendToAllClients(c => c.OnEpmConnectionStateCallback(epmConnectionState));
                        break;
                    case NotificationDetailsBrief notificationDetailsBrief:
                        CoreServiceProviderAgent.SendToAllClients(c => c.OnNotifcationCallback(notificationDetailsBrief));
                        break;
                    case JobProgress jobProgress:
                        CoreServiceProviderAgent.SendToAllClients(c => c.OnProgressCallback(jobProgress));
                        break;
                }
            }
        }
    }
}
