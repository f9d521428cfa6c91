namespace Lannoto.Store.Services.Client
{
    using System;
    using System.ServiceModel;
    using System.Threading;

    using Lannoto.Common.Core;
    using Lannoto.Common.Tracing;
    using Lannoto.Store.Contracts.OptionSupport;
    using Lannoto.Store.Kernel;
    using Lannoto.Store.Kernel.Utilities;
    using Lannoto.Store.Services.Contracts;
    using Lannoto.Store.Services.Contracts.OptionSupport;

    using Castle.Core;

    using Polly;

    /// <summary>
    /// Implements exception handling for super class Olympian Locking WCF client.
    /// </summary>
    internal sealed class RobustLockingSvcClient : RobustSvcClient<ILockingServiceWcf>, ILockingService, IHeartBeat
    {
        public RobustLockingSvcClient(
            WcfRobustClientCache<ILockingServiceWcf> wcfClientCache,
            PollyRegistry pollyRegistry,
            ILockingClientOptions lockingClientOptions) : base(wcfClientCache, pollyRegistry, lockingClientOptions)
        {
        }

        public void StartTerm(ServiceAuthDetails authDetails, string lockGroupId)
        {
            base.StartTerm(authDetails, new TermLockGroupParams { LockGroupId = lockGroupId });
        }

        public void StopTerm()
        {
            this.StopTerm(null);
        }


        public ulong AcquireLock(string key, LockMode lockMode, TimeSpan timeout)
        {
            // Deadline = Polly time + Wcf time
            var execContext = this.CreateContext(nameof(this.AcquireLock)).WithDeadline(
                deadline: (Deadline)(timeout + TimeSpan.FromSeconds(1)));

            // This deadline is passed on every call, so each repeated request only asks the server
            // for the time still left.
            Deadline deadline = new Deadline(timeout);

            // Generates randomized unique number (like a GUID but slimmer)
            var lockToken = CryptoUtils.GenerateNewUInt64Token();

            // Remote calls to the Olympian server act in synch manner but we do not want to block until a lock is granted:
            // The client waits on IPC here and the server waits until a lock is closed or released.
            LockStatus lockStatus = LockStatus.InProgress;

            try
            {
                return this.RobustExecute(execContext, (context, cancellation) =>
                {
                    // The server can answer Waiting while it holds the request, so the client asks
                    // again until the status changes.
                    while (lockStatus == LockStatus.InProgress)
                    {
                        // Stops the loop when the deadline timeout cancels the execution.
                        cancellation.ThrowIfCancellationRequested();

                        lockStatus = this.Channel.AcquireLock(lockToken, key, lockMode, (TimeSpan)deadline);
                    }

                    // Halt on any other status but waiting, and handle it
                    if (lockStatus != LockStatus.Acquired && lockStatus != LockStatus.NotAcquired)
                    {
                        // Rethrown by the first catch below, so no release is attempted.
                        throw new NotSupportedException($"Unexpected result: {lockStatus}");
                    }


                    // Given we know there was no other error such as a key collision or if we were rejected from the server:
                    return (lockStatus == LockStatus.Acquired) ? lockToken : 0;
                }, default, nameof(AcquireLock));
            }
            catch (NotSupportedException)
            {
                // We knew what we were doing (IPC/RPC/WCF/TCP call ping-pong)... and the lock token we sent still didn't get acquired:
                // so no point in trying to release a lock that doesn't exist

                throw;
            }
            catch // All other exceptions (like communication problems and others) may need a lock release
            {
                try
                {
                    // A Busy answer means the server holds nothing for this token, so no release
                    // is sent.
                    if (lockStatus != LockStatus.NotAcquired)
                    {
                        Tracer.Debug(
                            "Failed to acquire lock, trying to release the server lock",
                            this, nameof(AcquireLock));

                        // The raw channel is used here, outside the retry policies, so a failed
                        // release can't hide the first error.
                        this.Channel.ReleaseLock(lockToken);
                        Tracer.Debug("Lock released", this, nameof(AcquireLock));
                    }
                }
                catch (Exception ex)
                {
                    // A failed release is only traced; the original exception below is the one
                    // rethrown.
                    Tracer.Warn(
                        "Failed to release the lock: "
                        + ex.GetType().FullName + " '" + ex.Message + "'",
                        this, nameof(AcquireLock));
                }

                // Rethrow, because even if we attempt a release, we still need to know about the error
                throw;
            }
        }

        public bool ReleaseLock(ulong lockToken)
        {
            // Uses the general retry policy; the result is the server's answer about whether the
            // token was held.
            return this.RobustExecute(
                (context, cancellation) => { return this.Channel.ReleaseLock(lockToken); }, default,
                nameof(ReleaseLock));
        }
    }
}
