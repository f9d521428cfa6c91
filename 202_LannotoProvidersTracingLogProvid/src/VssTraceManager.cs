/*
 * Gives each VSS session its own log file, named from the start time, the session id and the
 * outcome. CreateVssTraceSource tags a source with the session and start time and registers it,
 * and the registration handler opens the file under the InProgress outcome. DisposeVssTraceSource
 * stores the final result on the source before disposing it, and the unregistration handler reads
 * that result and renames the file to match.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Providers.TracingLogProvider
{
    public class VssTraceManager : TraceManager, IDisposable
    {
        private readonly IDisposable registerSourceSubscription;
        private readonly IDisposable unregisterSourceSubscription;

        public const string VssLogsFolder = "VSS";

        public const string StartTimeKey = "OperationTime";
        public const string VssSessionKey = "VssSession";
        public const string VssResultKey = "VssResult";

        private readonly string vssLogsFolder;

        public static bool IsVssTracer(ITraceSource tracer)
        {
            return tracer.HasProperties && tracer.Properties.ContainsKey(VssSessionKey);
        }

        public VssTraceManager(IProfileFolderProvider profileFolderProvider)
        {
            registerSourceSubscription = TraceSourceManager.Instance.OnRegisterSource.Where(IsVssTracer).Subscribe(OnRegisterSource);
            unregisterSourceSubscription = TraceSourceManager.Instance.OnUnregisterSource.Where(IsVssTracer).Subscribe(OnUnregisterSource);
            // Session logs go in a VSS folder under the profile's log folder parent.
            this.vssLogsFolder = Path.Combine(profileFolderProvider.LogFolderParent, VssLogsFolder);
        }

        private string GetVssLogFilePath(DateTimeOffset startTime, Guid sessionId, BaseResult result)
        {
            // Invariant formatting and local time give names such as "yyyy-MM-dd
            // HH-mm-ss_{sessionId}_InProgress.log", using the outcome's enum name.
            return Path.Combine(vssLogsFolder, FormattableString.Invariant($"{startTime.LocalDateTime:yyyy'-'MM'-'dd' 'HH'-'mm'-'ss}_{sessionId}_{result}.log"));
        }

        private void OnRegisterSource(ITraceSource traceSource)
        {
            try
            {
                Guid sessionId = (Guid)traceSource.Properties[VssSessionKey];
                DateTimeOffset startTime = (DateTimeOffset)traceSource.Properties[StartTimeKey];
                // The file starts with the InProgress outcome and is renamed at unregistration once
                // the real result is known.
                string path = GetVssLogFilePath(startTime, sessionId, BaseResult.InProgress);
                AddTextWriterObserver(traceSource, path);
            }
            catch
            {
            }
        }

        private void OnUnregisterSource(ITraceSource traceSource)
        {
            // If VssResultKey was never set, the lambda throws and MoveIfPathChanged logs the
            // error, so the file keeps its InProgress name.
            MoveIfPathChanged(traceSource, () =>
            {
                Guid sessionId = (Guid)traceSource.Properties[VssSessionKey];
                DateTimeOffset startTime = (DateTimeOffset)traceSource.Properties[StartTimeKey];
                BaseResult result = (BaseResult)traceSource.Properties[VssResultKey];
                return GetVssLogFilePath(startTime, sessionId, result);
            });
        }

        public ITraceSource CreateVssTraceSource(Guid sessionId, DateTimeOffset startTime)
        {
            TraceSource source = new TraceSource($"VSS:{sessionId}", false) { Threshold = TraceLevel.All };
            source.Properties.Add(VssSessionKey, sessionId);
            source.Properties.Add(StartTimeKey, startTime);
            TraceSourceManager.Instance.RegisterSource(source);
            return source;
        }

        public void DisposeVssTraceSource(ITraceSource opTracer, BaseResult result)
        {
            if (opTracer != null)
            {
                // The result has to be stored before disposal, because the unregistration handler
                // reads it to build the final file name.
                opTracer.Properties[VssResultKey] = result;
                opTracer.Dispose();
            }
        }

        /// <summary>
        /// Only the subscriptions are released here. Sources that have already been created keep
        /// their files until they are disposed themselves.
        /// </summary>
        public void Dispose()
        {
            unregisterSourceSubscription?.Dispose();
            registerSourceSubscription?.Dispose();
        }
    }
}
