namespace Lannoto.Store.Services.Client
{
    using System;

    using Lannoto.Common.Core;

    using Polly;


    /// <summary>
    /// Polly extensions for <see cref="Context"/>.
    /// </summary>
    public static class PollyContextExtensions
    {
        /// <summary>
        /// Adds/replaces a new key and value.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        /// <returns>Context object passed in.</returns>
        public static Context With(this Context context, string key, object value)
        {
            // The indexer overwrites an existing entry, so calling this twice with the same key
            // keeps only the last value.
            context[key] = value;
            // Returning the same context lets calls chain, as in
            // CreateContext(...).WithDeadline(...).
            return context;
        }

        /// <summary>
        /// Gets a value of the key.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <param name="key">Key.</param>
        /// <param name="defaultValue">Default value to use if value cannot be found.</param>
        /// <returns>Value associated with the key or default value.</returns>
        public static object Get(this Context context, string key, object defaultValue = default)
        {
            // A stored null is returned as null, not replaced by the default; the default only
            // applies when the key is absent.
            return context.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Context key of the caller.
        /// </summary>
        public static class Keys
        {
            /// <summary>
            /// Object who calls the Polly execution, to use as 'instance' in tracing messages.
            /// </summary>
            public const string Caller = "LannotoCaller";

            /// <summary>
            /// Call start time off Polly execuation.
            /// </summary>
            public const string StartTime = nameof(StartTime);

            /// <summary>
            /// Call finish deadline (use null if there is no deadline).
            /// </summary>
            public const string Deadline = nameof(Deadline);

            /// <summary>
            /// Call attempt counter.
            /// </summary>
            public const string Attempts = nameof(Attempts);
        }

        /// <summary>
        /// Adds/replaces a new key and value.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <param name="caller">Caller.</param>
        /// <returns>Context object passed in.</returns>
        public static Context WithCaller(this Context context, object caller)
        {
            // Tracing uses this value as the instance of each retry or fallback message.
            return context.With(Keys.Caller, caller);
        }

        /// <summary>
        /// Gets the caller.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <param name="defaultCaller">Default caller to use if value cannot be found.</param>
        /// <returns>Value associated with the key or default value.</returns>
        public static object GetCaller(this Context context, object defaultCaller = default)
        {
            // The retry handlers pass the registry itself as the default, so traces always name
            // some instance.
            return context.Get(Keys.Caller, defaultCaller);
        }

        /// <summary>
        /// Adds/replaces a new key and value presenting the start time.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <param name="startTime">Start time.</param>
        /// <returns>Context object passed in.</returns>
        public static Context WithStartTime(this Context context, DateTimeOffset startTime)
        {
            // Stored boxed; GetStartTime unboxes it, so only a DateTimeOffset may be kept under
            // this key.
            return context.With(Keys.StartTime, startTime);
        }

        /// <summary>
        /// Adds/replaces a new key and value presenting the start time being the current time.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <returns>Context object passed in.</returns>
        public static Context WithStartTimeNow(this Context context)
        {
            // Local time with offset, so the start time compares correctly against other
            // DateTimeOffset values.
            return context.WithStartTime(DateTimeOffset.Now);
        }

        /// <summary>
        /// Gets the start time.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <param name="defaultStartTime">Default call start time to use if value cannot be found.</param>
        /// <returns>Value associated with the key or default value.</returns>
        public static DateTimeOffset GetStartTime(this Context context, DateTimeOffset defaultStartTime)
        {
            // The cast throws if the key holds anything but a DateTimeOffset, including null.
            return (DateTimeOffset)context.Get(Keys.StartTime, defaultStartTime);
        }

        /// <summary>
        /// Gets the start time.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <returns>Value associated with the key or <see cref="DateTimeOffset.MinValue"/>.</returns>
        public static DateTimeOffset GetStartTime(this Context context)
        {
            // MinValue marks an execution whose start time was never recorded.
            return context.GetStartTime(DateTimeOffset.MinValue);
        }

        /// <summary>
        /// Adds/replaces a new key and value presenting the deadline.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <param name="deadline">Deadline.</param>
        /// <returns>Context object passed in.</returns>
        public static Context WithDeadline(this Context context, Deadline deadline)
        {
            // The timeout policy in PollyRegistry reads this key to bound the whole call.
            return context.With(Keys.Deadline, deadline);
        }

        /// <summary>
        /// Gets the deadline.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <param name="defaultDeadline">Default deadline to use if value cannot be found.</param>
        /// <returns>Value associated with the key or default value.</returns>
        public static Deadline GetDeadline(this Context context, Deadline defaultDeadline = default)
        {
            // A missing key yields the default Deadline, which the explicit conversion below turns
            // into the timeout.
            return (Deadline)context.Get(Keys.Deadline, defaultDeadline);
        }

        /// <summary>
        /// Gets the deadline as a timespan.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <returns>Duration left until the deadline as a time span, or <see cref="System.Threading.Timeout.InfiniteTimeSpan"/>.</returns>
        public static TimeSpan DeadlineTimeoutProvider(this Context context)
        {
            // Evaluated when the timeout policy starts, so the span is the time left, not the
            // original length; a deadline set to timeout plus one second and read 400 ms later
            // gives timeout plus 600 ms.
            return (TimeSpan)context.GetDeadline();
        }

        /// <summary>
        /// Increments the attempts counter.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <returns>Context object passed in.</returns>
        public static Context IncrementAttempts(this Context context)
        {
            // The counter is boxed as ulong; unboxing as any other type throws, so the key must
            // only be written here.
            var attempts = (ulong)(context.TryGetValue(Keys.Attempts, out var attemptsBoxed) ? (ulong)attemptsBoxed : 0UL);
            // Every retry and fallback handler increments before reading the caller, so the count
            // covers timeouts, communication retries and fallbacks together.
            context[Keys.Attempts] = attempts + 1;
            return context;
        }

        /// <summary>
        /// Gets the attempts counter.
        /// </summary>
        /// <param name="context">Target object.</param>
        /// <returns>Number of attempts counted so far, or 0.</returns>
        public static ulong GetAttempts(this Context context)
        {
            // The default must be a boxed ulong too, otherwise the unboxing cast fails when no
            // attempt was counted.
            return (ulong)context.Get(Keys.Attempts, (ulong)0);
        }
    }
}
