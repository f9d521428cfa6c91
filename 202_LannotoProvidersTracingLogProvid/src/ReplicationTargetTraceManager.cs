/*
 * Sends each replication session's trace output to its own log file. CreateSessionTraceSource tags
 * a new source with its SessionInfo and registers it. The constructor's filtered subscriptions
 * then route the source to OnRegisterSource, which builds a path with no status and passes it to
 * AddTextWriterObserver. DisposeSessionTraceSource stores the final ReplicationSessionStatus under
 * StatusKey before disposing. OnUnregisterSource feeds that status back into the path builder and
 * hands the new path to MoveIfPathChanged.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Reactive.Linq;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System.Reflection;

namespace Lannoto.Providers.TracingLogProvider
{
    public sealed class ReplicationTargetTraceManager : TraceManager
    {
        public const string SessionKey = "Replication.Session";
        public const string StatusKey = "Replication.Status";

        private readonly ReplicationLoggerPathBuilder pathBuilder;

        /// <summary>
        /// Sources with no properties are rejected without touching the dictionary; only those
        /// carrying SessionKey reach the handlers below.
        /// </summary>
        public static bool IsReplicationTracer(ITraceSource tracer)
        {
            return tracer.HasProperties && tracer.Properties.ContainsKey(SessionKey);
        }

        public ReplicationTargetTraceManager(IPathTimestampProvider pathTimestampProvider, IProfileFolderProvider profileFolderProvider)
        {
            pathBuilder = new ReplicationLoggerPathBuilder(pathTimestampProvider, profileFolderProvider);

            TraceSourceManager.Instance.OnRegisterSource.Where(IsReplicationTracer)
                .Subscribe(OnRegisterSource);
            TraceSourceManager.Instance.OnUnregisterSource.Where(IsReplicationTracer)
                .Subscribe(OnUnregisterSource);
        }

        private void OnRegisterSource(ITraceSource traceSource)
        {
            // Any failure, such as a SessionKey value that is not a SessionInfo, is swallowed, and
            // the source then gets no file writer.
            try
            {
                var sessionInfo = (SessionInfo)traceSource.Properties[SessionKey];
                // Status is null here because the session has not ended; the final status only
                // arrives through DisposeSessionTraceSource.
                string path = pathBuilder.GetReplicationLoggerFilePath(sessionInfo, null);
                AddTextWriterObserver(traceSource, path);
            }
            catch { }
        }

        private void OnUnregisterSource(ITraceSource traceSource)
        {
            MoveIfPathChanged(traceSource, () =>
            {
                var sessionInfo = (SessionInfo)traceSource.Properties[SessionKey];
                // If StatusKey is missing, or holds a value of another type, the as-cast gives
                // null, which is the same status argument registration used.
                ReplicationSessionStatus? status = traceSource.Properties.TryGetValue(StatusKey, out var s) ? s as ReplicationSessionStatus? : null;
                return pathBuilder.GetReplicationLoggerFilePath(sessionInfo, status);
            });
        }

        public ITraceSource CreateSessionTraceSource(SessionInfo sessionInfo)
        {
            // The name embeds the session Guid. The threshold is the lowest value an int-backed
            // TraceLevel can hold, below every defined level.
            var tracer = new TraceSource($"Replication:{sessionInfo.Id}") { Threshold = (TraceLevel)int.MinValue };
            // SessionKey must be added before RegisterSource, because IsReplicationTracer checks
            // for it when the registration event is raised.
            tracer.Properties.Add(SessionKey, sessionInfo);

            TraceSourceManager.Instance.RegisterSource(tracer);

            TraceSessionInfo(tracer, sessionInfo);

            return tracer;
        }

        public void DisposeSessionTraceSource(ITraceSource opTracer, ReplicationSessionStatus endSessionResponseStatus)
        {
            if (opTracer == null)
            {
                return;
            }
            // The status has to be in place before Dispose, since OnUnregisterSource reads
            // StatusKey to compute the final path.
            opTracer.Properties[StatusKey] = endSessionResponseStatus;
            opTracer.Dispose();
        }

        private static void TraceSessionInfo(ITraceSource tracer, SessionInfo sessionInfo)
        {
            var details = new Dictionary<string, object>
            {
                { "Session", sessionInfo }
            };
            try
            {
                // GetEntryAssembly can return null when there is no managed entry point. The catch
                // then drops only the Service entries, and the banner is still written.
                AssemblyName aname = Assembly.GetEntryAssembly().GetName();
                details["Service"] = aname.Name;
                details["Service.Version"] = aname.Version;
            }
            catch
            {
            }
            tracer.Banner("Replication Session", typeof(ReplicationTargetTraceManager), TraceLevel.Info);
            tracer.TraceSystemInfo(typeof(ReplicationTargetTraceManager), props => { props["Replication"] = details; });
        }

        /// <summary>
        /// Immutable session snapshot. RenderTo copies all six readonly fields into the dictionary
        /// under their field names, replacing any existing entries with the same keys.
        /// </summary>
        public sealed class SessionInfo : IRenderableAsProperties
        {
            public readonly Guid Id;
            public readonly string VmName;
            public readonly string VirtualMachineSystemId;
            public readonly HostType HostType;
            public readonly DateTime Timestamp;
            public readonly ReplicationOpenMode OpenMode;

            public SessionInfo(Guid id, string vmName, string virtualMachineSystemId, HostType hostType, DateTime timestamp, ReplicationOpenMode openMode)
            {
                Id = id;
                VmName = vmName;
                VirtualMachineSystemId = virtualMachineSystemId;
                HostType = hostType;
                Timestamp = timestamp;
                OpenMode = openMode;
            }

            public void RenderTo(IDictionary<string, object> props)
            {
                props["Id"] = Id;
                props["VmName"] = VmName;
                props["VirtualMachineSystemId"] = VirtualMachineSystemId;
                props["HostType"] = HostType;
                props["Timestamp"] = Timestamp;
                props["OpenMode"] = OpenMode;
            }
        }
    }
}
