/*
 * Polls a backup session on the server in the background every 20 seconds until it is told to stop
 * or a poll does not succeed. StartPollingSessionAsync records the session id in a locked list and
 * runs RunSessionPollingJob through a delegate's asynchronous invocation. That job loops while its
 * id stays in the list and opens a fresh connection through ClientManager for each poll.
 * StopPollingSession removes the id, and the job also removes it when it exits, so the same id can
 * be polled again later.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.BackupServer.Proxy
{
    public class SessionPollManager
    {
        private ILogProvider logProvider = new Contracts.Interfaces.Logging.BlankLogProvider();
        /// <summary>
        /// Holds the ids of sessions whose poll job is running or about to run. The list is also
        /// the lock object for every read and write, because the worker threads and callers use it
        /// at the same time.
        /// </summary>
        private readonly List<string> activeSessionPollingList = new List<string>();

        public SessionPollManager(ILogProvider logProvider = null)
        {
            this.logProvider = logProvider ?? new Contracts.Interfaces.Logging.BlankLogProvider();
        }

        public void SetLogProvider(ILogProvider activeLogProvider)
        {
            this.logProvider = activeLogProvider ?? new Contracts.Interfaces.Logging.BlankLogProvider();
        }

        private bool ActiveSessionPollingListContains(string sessionId)
        {
            lock (activeSessionPollingList)
            {
                return activeSessionPollingList.Contains(sessionId);
            }
        }

        private delegate void RunSessionPollingJobDelegate(ConnectionDetail connectionDetails, string sessionId);

        /// <summary>
        /// Starting a session that is already in the list does nothing. The id is added inside the
        /// lock before the worker starts, so a second call made at the same time sees it and
        /// launches no second job.
        /// </summary>
        public void StartPollingSessionAsync(ConnectionDetail connectionDetails, string sessionId)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, sessionId);
            lock (activeSessionPollingList)
            {
                if (!activeSessionPollingList.Contains(sessionId))
                {
              
                    activeSessionPollingList.Add(sessionId);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Start Polling");
            
                    var worker = new RunSessionPollingJobDelegate(RunSessionPollingJob);
                    // The delegate itself is passed as the async state so CompletedCallback can
                    // call EndInvoke on it.
                    worker.BeginInvoke(connectionDetails, sessionId, CompletedCallback, worker);
                }
            }
        }

        private void CompletedCallback(IAsyncResult ar)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Background Routine Ended");
            var worker = (RunSessionPollingJobDelegate) ar.AsyncState;
            worker.EndInvoke(ar);
        }

        /// <summary>
        /// The worker checks the list only at the top of each loop pass, so a job that is already
        /// sleeping still sends one more poll before it ends.
        /// </summary>
        public void StopPollingSession(string sessionId)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, sessionId);
            lock (activeSessionPollingList)
            {
                if (activeSessionPollingList.Contains(sessionId))
                {
                    activeSessionPollingList.Remove(sessionId);
                }
            }
        }

        private void RunSessionPollingJob(ConnectionDetail connectionDetails, string sessionId)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Start background poll routine: " + sessionId);

            while (ActiveSessionPollingListContains(sessionId))
            {
                var tcpFactory = default(ChannelFactory<Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService>);
                var tcpProxy = default(Contracts.BackupServer.Interfaces.Protocol.IWanProtocolService);

                try
                {
                   
                    // The sleep comes before each poll, so the first poll goes out 20 seconds
                    // after polling starts.
                    System.Threading.Thread.Sleep(1000 * 20); // 20 seconds

                    tcpFactory = ClientManager.GetChannelFactory(connectionDetails);
                    tcpProxy = tcpFactory.CreateChannel();

                    var resetSession = false;
                    var result = tcpProxy.PollSession(connectionDetails.AuthToken, sessionId, out resetSession);

                    // Only a successful result without the reset flag continues the loop. The
                    // break statements below leave only the switch and fall through to the break
                    // after the finally, which ends the loop. An exception also ends the loop.
                    switch (result.ReturnResult)
                    {
                        case RemoteReturnResult.Successful:
                            if (resetSession)
                            {
                                break;
                            }
                            continue;
                        default:
                            break;
                    }

                }
                catch (Exception e)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, e.Message);
                }
                finally
                {
                    ClientManager.DisposeConnection(tcpFactory, tcpProxy);
                }

                break;
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Stop background poll routine: " + sessionId);
            // Removing the id on exit lets a later StartPollingSessionAsync for the same session
            // start a new job.
            StopPollingSession(sessionId);
        }
    }
}
