/*
 * Sets up file logging for trace sources. InitTraceSource creates and registers a TraceSource
 * whose Properties hold its name, an optional log directory override, a timestamp flag and a job
 * id. Configure turns those properties into a log file path, attaches a file observer and the
 * console observer, and records the tracer and its file observer in a dictionary shared by all
 * callers under one lock. A tracer whose name parses as a GUID reuses the observer and file of an
 * earlier tracer tagged with that job id. RenameOperationLogFile closes a tracer and renames its
 * file after the job result, and RemoveTracerFromDictionary drops a job's entries.
 */
namespace Lannoto.PhysicalBackup.Common
{
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Tracing.Observers;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.WindowsAgent.Common;
    using Lannoto.WindowsAgent.Providers.Common;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;

    /// <summary>
    /// The service tracing helper class
    /// </summary>
    public static class ServiceTracing
    {
        #region PROPERTIES
        /// <summary>
        /// Constant for ComponentNameKey
        /// </summary>
        public static string componentNameKey = "TracerName";

        /// <summary>
        /// Constant for TracerPathKey
        /// </summary>
        public static string tracerPathKey = "TracerPath";

        /// <summary>
        /// Constant for LogPathOverrideKey
        /// </summary>
        public static string logPathOverrideKey = "LogPathOverride";

        /// <summary>
        /// Constant for AddTimeStampKey
        /// </summary>
        public static string addTimeStampKey = "AddTimeStamp";

        /// <summary>
        /// Constant for JobIdKey
        /// </summary>
        public static string jobIdKey = "JobId";

        /// <summary>
        /// Guards every read and write of tracerObservers, including its lazy creation in
        /// Configure.
        /// </summary>
        private static readonly object _lock = new object();

        #endregion

        #region VARIABLES
        /// <summary>
        /// The text observers of the configured tracers
        /// </summary>
        private static Dictionary<ITraceSource, TextWriterObserver> tracerObservers = null;

        #endregion

        #region CTORS
        #endregion

        #region METHODS
        #endregion

        #region FUNCTIONS
        /// <summary>
        /// Configures the specified tracer.
        /// </summary>
        /// <param name="tracer">The tracer.</param>
        public static void Configure(ITraceSource tracer)
        {
            // The default directory is used unless the tracer carries a non-empty LogPathOverride.
            string logDir = Paths.GetLogDir();
            string logTag = (string)tracer.Properties[componentNameKey];

            var logOverridePath = string.Empty;
            // This local has the same name as the static key field, so the field is reached below
            // only through the ServiceTracing qualifier.
            bool addTimeStampKey = false;
            if (tracer.Properties.ContainsKey(ServiceTracing.logPathOverrideKey))
            {
                logOverridePath = (string)tracer.Properties[ServiceTracing.logPathOverrideKey];
            }

            if (tracer.Properties.ContainsKey(ServiceTracing.addTimeStampKey))
            {
                addTimeStampKey = (bool)tracer.Properties[ServiceTracing.addTimeStampKey];
            }

            // Get the jobId
            if (tracer.Properties.ContainsKey(ServiceTracing.jobIdKey))
            {
                var jobId = (string)tracer.Properties[ServiceTracing.jobIdKey];
            }

            if (addTimeStampKey)
            {
                // With the timestamp flag, a tag "Backup" becomes the timestamp, an underscore,
                // then "Backup", so each run gets its own file.
                logTag = GetTimestampedLogName(logTag);
            }

            if (!string.IsNullOrEmpty(logOverridePath))
            {
                logDir = logOverridePath;
            }

            Utilities.CreateDirectory(logDir);

            var logFile = logTag + ".log";
            var logPath = Path.Combine(logDir, logFile);

            // Get the text observer
            TextWriterObserver textObserver = new TextWriterObserver(logPath);

            Guid myuuid;
            // A tag that parses as a GUID is treated as a job id. The search below looks for an
            // earlier tracer tagged with the same job, so both tracers write into one file.
            if (Guid.TryParse(logTag, out myuuid))
            {
                lock (_lock)
                {
                    if (tracerObservers != null)
                    {
                        foreach (var trace in tracerObservers.Keys)
                        {
                            if (trace.Properties.ContainsKey(ServiceTracing.jobIdKey))
                            {
                                var jobId = (string)trace.Properties[ServiceTracing.jobIdKey];
                                if (jobId != null && jobId.Equals(logTag))
                                {
                                    // The observer already stored for the matching tracer replaces
                                    // the new one. The new one is disposed here because it will
                                    // not be stored or subscribed.
                                    var sharedObserver = tracerObservers.Where(x => x.Key == trace).FirstOrDefault().Value;
                                    textObserver.Dispose();
                                    textObserver = sharedObserver;
                                    // Taking the shared tracer's path means the TracerPath written
                                    // at the end of this method points at the file actually in
                                    // use.
                                    logPath = (string)trace.Properties[ServiceTracing.tracerPathKey];
                                    tracer.Properties[jobIdKey] = jobId;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            lock (_lock)
            {
                if (tracerObservers == null)
                {
                    tracerObservers = new Dictionary<ITraceSource, TextWriterObserver>();
                }

                // Dictionary.Add throws ArgumentException if the same tracer instance is
                // configured twice.
                tracerObservers.Add(tracer, textObserver);
            }

            // The observer is tied to the tracer's disposal, which is what lets
            // RenameOperationLogFile release the file by disposing the trace source.
            tracer.AlsoDispose(textObserver);
            tracer.TraceItems.Subscribe(textObserver);
            tracer.TraceItems.Subscribe(DefaultObservers.Console);

            // Records the final path, overridden or shared, for RenameOperationLogFile to read
            // later.
            tracer.Properties[ServiceTracing.tracerPathKey] = logPath;
        }

        /// <summary>
        /// Gets the name of the timestamped log.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <returns></returns>
        public static string GetTimestampedLogName(string prefix = "")
        {
            // A null or whitespace-only prefix ends up empty, so no underscore is added and the
            // result is the bare timestamp.
            prefix = prefix ?? "";
            prefix = prefix.Trim();

            // Uses local time, with hyphens instead of colons in the time part so the result can
            // be used as a file name.
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");

            string delimiter = string.IsNullOrEmpty(prefix) ? "" : "_";
            return ts + delimiter + prefix;
        }

        /// <summary>
        /// Inits the trace source.
        /// </summary>
        /// <param name="componentString">Name of the component.</param>
        /// <param name="caller">The caller.</param>
        /// <returns></returns>
        public static TraceSource InitTraceSource(string componentString, object caller, string logPathOverride = null,
            bool addTimestamp = false, string jobId = null)
        {
            // All five properties are always added, even when null, so later ContainsKey checks
            // succeed and a null value has to be checked separately.
            TraceSource tracer = new TraceSource(componentString, false);
            tracer.Properties.Add(ServiceTracing.componentNameKey, componentString);
            tracer.Properties.Add(ServiceTracing.logPathOverrideKey, logPathOverride);
            tracer.Properties.Add(ServiceTracing.addTimeStampKey, addTimestamp);
            tracer.Properties.Add(ServiceTracing.jobIdKey, jobId);
            TraceSourceManager.Instance.RegisterSource(tracer);

            // First check to see if we have a tracer that matches the name. If we do we want to reuse it.
            ITraceSource tracerObserver = GetTraceObserverFromDictionary(componentString);
            if (tracerObserver != null)
            {
                // When a tracer with the same component name is already in the dictionary, that
                // existing instance is returned instead of the new one, while the new one has
                // already been registered above.
                tracer = (TraceSource)tracerObserver;
            }

            // The machine details are written through whichever tracer is returned, so a reused
            // tracer logs them again.
            LogSystemInfo(tracer, caller);

            return tracer;
        }

        /// <summary>
        /// Renames the log file.
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="resultType">The result of the job.</param>
        public static void RenameOperationLogFile(ITraceSource traceSource, ResultType resultType)
        {
            try
            {
                // For a path ending "Job_InProgress.log" and a result of Success, the steps below
                // produce "Job_Success.log" in the same directory.
                var existingPreviousPath = (string)traceSource.Properties[ServiceTracing.tracerPathKey];
                var previousPath = existingPreviousPath;
                // Replace removes every ".log" in the path, not only the extension.
                previousPath = previousPath.Replace(".log", "");
                if (previousPath.Contains("_InProgress"))
                {
                    previousPath = previousPath.Replace("_InProgress", string.Empty);
                }

                var dest = previousPath + "_" + resultType.ToString();

                var destFilePath = Path.Combine(Path.GetDirectoryName(existingPreviousPath), dest + ".log");

                // Disposing first releases the file observer attached in Configure, so the file is
                // closed before it is moved.
                traceSource.Dispose();

                // Move the released log file to its new name.
                File.Move(existingPreviousPath, destFilePath);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Logs the system info from WMI.
        /// </summary>
        public static void LogSystemInfo(ITraceSource traceSource, object caller)
        {
            // All values are gathered before anything is written, so the lines below come out as
            // one block.
            var os = Utilities.GetOsVersion();
            var computerName = Utilities.GetMachineName();
            var serviceName = Utilities.GetServiceName();
            var serviceVersion = Utilities.GetServiceVersion();
            var lanugage = Utilities.GetSystemLanguage();
            var systemVersion = Utilities.GetSystemVersion();
            var ips = Utilities.GetIpMacAddresses();
            var dotNetVersion = Utilities.GetDotNetFrameworkVersion();
            var procId = Utilities.GetProcessId();

            traceSource.Info("Machine name: " + computerName, caller);
            traceSource.Info("Service Name: " + serviceName, caller);
            traceSource.Info("Service Version: " + serviceVersion, caller);
            traceSource.Info("System Version: " + systemVersion, caller);
            traceSource.Info("System Language: " + lanugage, caller);
            traceSource.Info("OS Version: " + os, caller);
            traceSource.Info(".NET Framework Version: " + dotNetVersion, caller);
            traceSource.Info("Process ID: " + procId, caller);
            // Writes one line for each IP and MAC pair.
            foreach (KeyValuePair<string, string> ip in ips)
            {
                traceSource.Info("IP: " + ip.Key + " MAC: " + ip.Value, caller);
            }
        }

        /// <summary>
        /// Logs the system info default tracer.
        /// </summary>
        /// <param name="caller">The caller.</param>
        public static void LogSystemInfoDefaultTracer(object caller)
        {
            // Same sequence as LogSystemInfo, but written through the static default Tracer
            // instead of a given source.
            var os = Utilities.GetOsVersion();
            var computerName = Utilities.GetMachineName();
            var serviceName = Utilities.GetServiceName();
            var serviceVersion = Utilities.GetServiceVersion();
            var lanugage = Utilities.GetSystemLanguage();
            var systemVersion = Utilities.GetSystemVersion();
            var ips = Utilities.GetIpMacAddresses();
            var dotNetVersion = Utilities.GetDotNetFrameworkVersion();
            var procId = Utilities.GetProcessId();

            Tracer.Info("Machine name: " + computerName, caller);
            Tracer.Info("Service Name: " + serviceName, caller);
            Tracer.Info("Service Version: " + serviceVersion, caller);
            Tracer.Info("System Version: " + systemVersion, caller);
            Tracer.Info("System Language: " + lanugage, caller);
            Tracer.Info("OS Version: " + os, caller);
            Tracer.Info(".NET Framework Version: " + dotNetVersion, caller);
            Tracer.Info("Process ID: " + procId, caller);
            foreach (KeyValuePair<string, string> ip in ips)
            {
                Tracer.Info("IP: " + ip.Key + " MAC: " + ip.Value, caller);
            }
        }

        /// <summary>
        /// Gets the trace observer from dictionary.
        /// </summary>
        /// <param name="traceName">Name of the trace.</param>
        /// <returns></returns>
        public static ITraceSource GetTraceObserverFromDictionary(string traceName)
        {
            // Returns the first tracer in dictionary enumeration order whose component name
            // matches exactly and case-sensitively. It returns null when the dictionary is unset,
            // empty or has no match. A null traceName throws once any entry exists.
            lock (_lock)
            {
                if (tracerObservers != null && tracerObservers.Count > 0)
                {
                    foreach (ITraceSource key in tracerObservers.Keys)
                    {
                        string tracerName = (string)key.Properties[ServiceTracing.componentNameKey];

                        if (traceName.Equals(tracerName))
                        {
                            return key;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the tracers of a job from dictionary.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        public static void RemoveTracerFromDictionary(string jobId)
        {
            lock (_lock)
            {
                if (tracerObservers == null)
                {
                    return;
                }

                // Matches are collected first because removing entries while enumerating the
                // dictionary's keys would throw InvalidOperationException.
                var matchedTraceList = new List<ITraceSource>();
                foreach (ITraceSource key in tracerObservers.Keys)
                {
                    if (key.Properties.ContainsKey(jobIdKey))
                    {
                        string jobValue = (string)key.Properties[jobIdKey];

                        // Tracers with a null job id never match. A null jobId argument throws as
                        // soon as a tracer with a non-null job id is checked.
                        if (jobValue != null && jobId.Equals(jobValue))
                        {
                            // Mark as a match
                            matchedTraceList.Add(key);
                        }
                    }
                }

                // Remove the list
                foreach (var matchedTrace in matchedTraceList)
                {
                    // Only the dictionary entry is removed. The tracer and its observer are not
                    // disposed here, and the observer is still shared by any tracer that holds it.
                    tracerObservers.Remove(matchedTrace);
                }
            }
        }
        #endregion
    }
}
