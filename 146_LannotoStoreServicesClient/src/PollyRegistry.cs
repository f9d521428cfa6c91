namespace Lannoto.Store.Services.Client
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;

    using Lannoto.Common.Core;
    using Lannoto.Common.Tracing;
    using Lannoto.Store.Kernel;
    using Lannoto.Store.Services.Contracts;
    using Lannoto.Store.Services.Contracts.OptionSupport;

    using Castle.MicroKernel;

    using Polly;
    using Polly.Contrib.WaitAndRetry;
    using Polly.Registry;
    using Polly.Timeout;


    /// <summary>
    /// Creates and maintains a registry of policies.
    /// </summary>
    internal class PollyRegistry
    {
        /// <summary>
        /// Keys look like "WcfSblClient/&lt;service full name&gt;/&lt;member&gt;", with empty parts
        /// for wildcards.
        /// </summary>
        const char RegKeyDelim = '/';
        const string WcfClientScope = "WcfSblClient";
        public const string HeartbeatTimerMemberName = "{HeatbeatTimer}";

        /// <summary>
        /// The registry serves both the configured policies and the per-member lookups cached by
        /// GetPolicyForSblClient.
        /// </summary>
        private PolicyRegistry registry;

        /// <summary>
        /// Initializes a new instance of the <see cref="PollyRegistry"/> class.
        /// </summary>
        public PollyRegistry()
        {
            this.registry = new PolicyRegistry();

            // Ten delays with decorrelated jitter around a one second median spread retries from
            // many clients apart.
            var slowTimeSpans = Backoff.DecorrelatedJitterBackoffV2(
                medianFirstRetryDelay: TimeSpan.FromSeconds(1), retryCount: 10);

            // Retries RPC/WCF/IPC communication issues of WCF-CLIENT origin (but NOT olympian server)
            var slowRpcCommRetry = Policy
                .HandleInner<CommunicationException>(ex => ex is not FaultException<StoreServiceFault>)
                .Or<YieldException>()
                .Or<ObjectDisposedException>() // For WCF-Client closed?!?!

                // Caution: if it THROWS then the rest of the policy chain will not process!, skipping retries. Use only for tracing.
                .WaitAndRetry(
                    sleepDurations: slowTimeSpans,
                    onRetry: (error, timespan, attempt, context) =>
                    {
                        // A throw from this handler would end the retries, so it must only trace.
                        Tracer.Warn(
                            $"{{Resilient:Error}} Communication attempt {attempt} failed",
                            new Dictionary<string, object>
                            {
                                { "Retry after", timespan },
                                { "Retry at", DateTime.Now + timespan },
                                { "Context", context },
                            },
                            error,
                            context.IncrementAttempts().GetCaller(this as object), context.OperationKey);
                    })
                .WithPolicyKey("CommExceptionRetry");

            // Retries timeouts at once without delay, up to ten times.
            var timeoutRetry = Policy
                .Handle<TimeoutException>()
                .Retry(10, (error, attempt, context) =>
                {
                    // The timed out attempt is counted too, so the attempt total includes both
                    // kinds of failure.
                    Tracer.Warn(
                        $"{{Resilient:Error}} Attempt {attempt} timed out",
                        context,
                        error,
                        context.IncrementAttempts().GetCaller(this as object), context.OperationKey);
                })
                .WithPolicyKey("TimeoutExceptionRetry");

            // The timeout retry is outermost; each of its attempts runs the full communication
            // retry sequence, so the worst case is ten by ten calls.
            var commAndTimeoutRetry = Policy
                .Wrap(timeoutRetry, slowRpcCommRetry)
                .WithPolicyKey("WrapCommAndTimeout");

            // Registered with neither service nor member, so it is the last fallback of the lookup
            // chain.
            this.SetPolicyForSblClient(commAndTimeoutRetry);

            // A member key with no service matches the heartbeat timer on every service and keeps
            // it from retrying.
            this.SetPolicyForSblClient(HeartbeatTimerMemberName, Policy
                .NoOp()
                .WithPolicyKey(HeartbeatTimerMemberName));

            // Retries RPC/WCF/IPC communication issues of WCF-CLIENT origin (but NOT olympian server)
            var fallbackToFalse = Policy<bool>
                .HandleInner<CommunicationException>(ex => ex is not FaultException<StoreServiceFault>)
                .Or<YieldException>()
                .Or<ObjectDisposedException>() // For WCF-Client closed?!?!
                .Fallback(false, onFallback: (result, context) =>
                {
                    // Turns a communication failure into a false result, so callers see a failed
                    // restriction instead of an exception.
                    Tracer.Warn(
                        $"{{Resilient:Error}} Call failed, falling back",
                        new Dictionary<string, object>
                        {
                            { "Result", result.Result },
                            { "Context", context },
                        },
                        result.Exception,
                        context.IncrementAttempts().GetCaller(this as object), context.OperationKey);
                })
                .WithPolicyKey("FallbackToFalse");

            // The span comes from the context deadline per execution; without one no timeout
            // applies.
            var instantTimeout = Policy.Timeout(
                (Context context) => context.DeadlineTimeoutProvider(),
                (context, timeout, task, error) =>
                {
                    // Only traces; the timeout exception still passes to the outer retry policies.
                    Tracer.Warn(
                        $"{{Resilient:Error}} Timeout",
                        new Dictionary<string, object>
                        {
                            { "Timeout", timeout },
                            { "Context", context },
                        },
                        error,
                        context.GetCaller(this as object), context.OperationKey);
                });

            // The deadline timeout is innermost, so it bounds each attempt and the outer policies
            // retry the timeout.
            var instantTimeoutAndCommAndTimeout = Policy.Wrap(commAndTimeoutRetry, instantTimeout)
                .WithPolicyKey("WrapDeadlineCommAndTimeoutRetryPolicy");

            // Only this member on this service falls back to false; the other operation calls use
            // the general retry.
            this.SetPolicyForSblClient<IOperationServiceWcf>(
                nameof(IOperationService.TryToRestrictPPF), fallbackToFalse);

            // Lock acquisition uses the deadline so a waiting acquire cannot block beyond the
            // caller's timeout plus one second.
            this.SetPolicyForSblClient<ILockingServiceWcf>(
                nameof(ILockingService.AcquireLock), instantTimeoutAndCommAndTimeout);
        }

        /// <summary>
        /// Gets an async policy for the specific service and method.
        /// </summary>
        /// <remarks>
        /// After calling <see cref="SetPolicyForSblClient"/> a caller can't modify the policy
        /// by adding or removing of calling <see cref="SetPolicyForSblClient"/>, so it can be
        /// cached by the caller for better performance.
        /// </remarks>
        /// <typeparam name="TSvc">Host type.</typeparam>
        /// <param name="memberName">Method name e.g. from <see cref="nameof"/> or <see cref="ICallerContext.CallerMemberName"/>.</param>
        public Polly.IsPolicy GetPolicyForSblClient<TSvc>(string memberName)
        {
            // Both null and empty names are rejected, since an empty name would collide with the
            // service wide key.
            if (string.IsNullOrEmpty(memberName)) throw new ArgumentNullException(nameof(memberName));

            // We first try the specific combination of Type and method to be the most specific as needed.
            var regKey = this.RegKeyForWcfClient<TSvc>(memberName);

            // Assigned by TryGet and by the local function below, which writes the same variable.
            Polly.IsPolicy policy;

            // Got super specific policy, return it.
            if (this.registry.TryGet(regKey, out policy)) return policy;

            // Only used for tracing which broader key answered the lookup.
            string? regKeyMatched = null;

            // The local function records which key matched so the trace can show it.
            Polly.IsPolicy? GetPolicy(string regKey)
            {
                if (this.registry.TryGet(regKey, out policy))
                {
                    regKeyMatched = regKey;
                    return policy;
                }

                return null;
            }

            // Lookup order is member on any service, then the service, then the global default;
            // the global default is always registered, so the throw only fires if it is removed.
            policy = // Got less specific policy, memorize the regkey for the new query and return the policy
                     GetPolicy(this.RegKeyForWcfClient(memberName))
                     ?? GetPolicy(this.RegKeyForWcfClient<TSvc>())
                     ?? GetPolicy(this.RegKeyForWcfClient())
                     ?? throw new NotSupportedException();

            // Only now we can put a faster cache key
            Tracer.Verbose("Memorize: " + regKey + " -> " + regKeyMatched, this, nameof(GetPolicyForSblClient));
            // Caches the broader policy under the exact key so later calls succeed on the first
            // TryGet; TryAdd leaves an entry in place if another call already cached one.
            this.registry.TryAdd(regKey, policy);
            return policy;
        }

        #region Registration Management

        /// <summary>
        /// Sets a policy for a specific service and method.
        /// </summary>
        /// <remarks>
        /// After calling <see cref="SetPolicyForSblClient"/> a caller can't access modify the policy
        /// by adding or removing of calling <see cref="SetPolicyForSblClient"/>, so it can be
        /// cached by the caller for better performance.
        /// </remarks>
        /// <param name="svcType">Host type.</param>
        /// <param name="memberName">Method name e.g. from <see cref="nameof"/> or <see cref="ICallerContext.CallerMemberName"/>.</param>
        /// <param name="policy">Async policy.</param>
        private void SetPolicyForSblClient(Type svcType, string memberName, Polly.IsPolicy policy)
        {
            // The indexer replaces an existing entry, so a later registration for the same key
            // wins.
            this.registry[RegKeyForWcfClient(svcType, memberName)] = policy;
        }

        /// <summary>
        /// Sets a policy for a specific service and method.
        /// </summary>
        /// <remarks>
        /// After calling <see cref="SetPolicyForSblClient"/> a caller can't access modify the policy
        /// by adding or removing of calling <see cref="SetPolicyForSblClient"/>, so it can be
        /// cached by the caller for better performance.
        /// </remarks>
        /// <typeparam name="T">Host type.</typeparam>
        /// <param name="memberName">Method name e.g. from <see cref="nameof"/> or <see cref="ICallerContext.CallerMemberName"/>.</param>
        /// <param name="policy">Async policy.</param>
        private void SetPolicyForSblClient<T>(string memberName, Polly.IsPolicy policy)
        {
            this.SetPolicyForSblClient(typeof(T), memberName, policy);
        }

        /// <summary>
        /// Sets a policy for a some methods.
        /// </summary>
        /// <remarks>
        /// After calling <see cref="SetPolicyForSblClient"/> a caller can't access modify the policy
        /// by adding or removing of calling <see cref="SetPolicyForSblClient"/>, so it can be
        /// cached by the caller for better performance.
        /// </remarks>
        /// <param name="memberName">Method name e.g. from <see cref="nameof"/> or <see cref="ICallerContext.CallerMemberName"/>.</param>
        /// <param name="policy">Async policy.</param>
        private void SetPolicyForSblClient(string memberName, Polly.IsPolicy policy)
        {
            // A null service gives an empty middle segment in the key.
            this.SetPolicyForSblClient(null, memberName, policy);
        }

        /// <summary>
        /// Sets a policy for any service and any method.
        /// </summary>
        /// <remarks>
        /// After calling <see cref="SetPolicyForSblClient"/> a caller can't access modify the policy
        /// by adding or removing of calling <see cref="SetPolicyForSblClient"/>, so it can be
        /// cached by the caller for better performance.
        /// </remarks>
        /// <param name="policy">Async policy.</param>
        private void SetPolicyForSblClient(Polly.IsPolicy policy)
        {
            // Both parts empty give the key "WcfSblClient//".
            this.SetPolicyForSblClient(null, null, policy);
        }
        #endregion Registration Management

        internal IEnumerable<string> UnitTest_PolicyKeys
        {
            get
            {
                return this.registry.Select(kvp => kvp.Key);
            }
        }

        internal Polly.IsPolicy UnitTest_GetPolicy(string key)
        {
            return this.registry[key];
        }

        internal void UnitTest_Replace(string key, Polly.IsPolicy policy)
        {
            this.registry[key] = policy;
        }
        private string RegKey(string scope, string? part1, string? part2)
        {
            // Null parts concatenate as empty strings, so wildcards need no special case.
            return scope + RegKeyDelim + part1 + RegKeyDelim + part2;
        }

        private string RegKeyForWcfClient(Type? svcType, string? memberName)
        {
            // FullName, including namespace, keeps services with the same short name apart.
            return this.RegKey(WcfClientScope, svcType?.FullName, memberName);
        }

        private string RegKeyForWcfClient<T>(string memberName)
        {
            return this.RegKeyForWcfClient(typeof(T), memberName);
        }

        private string RegKeyForWcfClient(string memberName)
        {
            return this.RegKeyForWcfClient(null, memberName);
        }

        private string RegKeyForWcfClient(Type svcType)
        {
            return this.RegKeyForWcfClient(svcType, null);
        }

        private string RegKeyForWcfClient<T>()
        {
            return this.RegKeyForWcfClient(typeof(T), null);
        }

        private string RegKeyForWcfClient()
        {
            return this.RegKeyForWcfClient(null, null);
        }
    }
}
