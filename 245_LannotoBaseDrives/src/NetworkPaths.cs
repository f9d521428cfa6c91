/*
 * Connects to and disconnects from UNC network shares with stored user credentials, logging each
 * step through a log provider. AddOrUpdatePath retries the connection up to five times, waiting
 * five seconds between tries and, for one result code, clearing the existing connection first.
 * Network_RemovePath drops the connection for a path. Both methods take the same per-instance
 * lock, so on one instance a connect, including its waits, and a removal never overlap.
 */
using Lannoto.Base.Drives.Internal;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;


namespace Lannoto.Base.Drives
{
    public class NetworkPaths
    {
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Per-instance lock shared by both public methods; separate NetworkPaths instances do not
        /// block each other.
        /// </summary>
        private readonly object networkLock = new object();

        public NetworkPaths(ILogProvider logProvider = null)
        {
            // A null provider falls back to BlankLogProvider, so later log calls need no null
            // checks.
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        public void AddOrUpdatePath(NetworkBackupLocation netLocation, ILogProvider passedLogProvider = null)
        {
            lock (this.networkLock)
            {
                // A provider passed to this call takes precedence over the one given to the
                // constructor.
                ILogProvider log = (passedLogProvider ?? this.logProvider);
                string label = log.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name,
                    (object[]) null);
                // Counts total attempts, so there are at most five connects and four five-second
                // waits.
                int attemptsLeft = 5;
                while (true)
                {
                    // The credential must be a UserAccountCredential, or these casts throw
                    // InvalidCastException.
                    log.Trace(label, "Attempting to authenticate to: " + netLocation.UncPath + " on domain: " +
                                     netLocation.Credential.Domain + " with user: " +
                                     ((UserAccountCredential) netLocation.Credential).Username);
                    int connectResult;
                    connectResult = StatelessUncConnection.NetUseWithCredentials(netLocation.UncPath,
                        ((UserAccountCredential) netLocation.Credential).Username, netLocation.Credential.Domain,
                        ((UserAccountCredential) netLocation.Credential).Password);
                    log.Trace(label, "Result = " + connectResult);

                    attemptsLeft--;
                    // This check runs before the switch, so on the fifth failed attempt even
                    // results 64 and 1219 throw instead of retrying.
                    if (connectResult != 0 && attemptsLeft < 1)
                    {
                        log.Trace(label, "Too many retries, giving up");
                        // The message joins code, path, domain and user with "|^|"; the inner
                        // exception holds the normalized text for the Win32 result.
                        throw new Exception("ALTERR_HARD_DRIVE_027|^|" + netLocation.UncPath + "|^|" +
                                                     netLocation.Credential.Domain + "|^|" +
                                                     ((UserAccountCredential) netLocation.Credential).Username,
                            new Exception(Win32Error.NormalizeException(new Win32Exception(connectResult))));
                    }
                    switch (connectResult)
                    {
                        case 0:
                            log.Trace(label, "Authenticated");
                            return;
                        // Result 64 just waits and retries.
                        case 64:
                            break;
                        default:
                            // Any other non-zero result fails at once, without retrying.
                            if (connectResult != 1219)
                            {
                                throw new Exception("ALTERR_HARD_DRIVE_027|^|" + netLocation.UncPath + "|^|" +
                                                             netLocation.Credential.Domain + "|^|" +
                                                             ((UserAccountCredential) netLocation.Credential).Username,
                                    new Exception(Win32Error.NormalizeException(new Win32Exception(connectResult))));
                            }
                            log.Trace(label, "Attempting to delete any existing connections");
                            // For result 1219, the connection to this path is removed before the
                            // next attempt.
                            StatelessUncConnection.NetUseDelete(netLocation.UncPath);
                            break;
                    }
                    log.Trace(label, "Waiting....");
                    // The sleep happens inside the lock, so other callers on this instance wait
                    // through it too.
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Disconnect a UNC network share if a connection exists.
        /// </summary>
        /// <param name="path">UNC path of the network share</param>
        public void Network_RemovePath(string path, ILogProvider passedLogProvider = null)
        {
            // A removal waits for any in-progress connect on this instance, including its retry
            // pauses.
            lock (this.networkLock)
            {
                ILogProvider log = (passedLogProvider ?? this.logProvider);
                string label = log.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name,
                    (object[]) null);
                log.Trace(label, "Disconnecting from path: " + path);
                StatelessUncConnection.NetUseDelete(path);
            }
        }
    }
}
