/*
 * Gives each operation slice's trace source a log file under the operation controller log folder.
 * CreateOperationSliceTraceSource stores the slice under SliceKey and registers the source.
 * OnRegisterSource then fixes the operation time, stores it under OperationTimeKey, and attaches a
 * writer at the path from GetWriterPath. On unregistration the path is rebuilt from the same
 * stored time, so the name changes only when slice data such as its result has changed.
 * TraceSliceInfo writes a banner and system-info block describing the slice.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.IO;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

namespace Lannoto.Providers.TracingLogProvider
{
    public class SliceTraceManager : TraceManager, IDisposable
    {
        public const string SliceKey = "Slice";
        public const string OperationTimeKey = "OperationTime";

        private readonly IPathTimestampProvider pathTimestampProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IDisposable registerSourceSubscription;
        private readonly IDisposable unregisterSourceSubscription;

        public static bool IsSliceTracer(ITraceSource tracer)
        {
            return tracer.HasProperties && tracer.Properties.ContainsKey(SliceKey);
        }

        public SliceTraceManager(IPathTimestampProvider pathTimestampProvider, IProfileFolderProvider profileFolderProvider)
        {
            this.pathTimestampProvider = pathTimestampProvider;
            this.profileFolderProvider = profileFolderProvider;

            registerSourceSubscription = TraceSourceManager.Instance.OnRegisterSource.Where(IsSliceTracer).Subscribe(OnRegisterSource);
            unregisterSourceSubscription = TraceSourceManager.Instance.OnUnregisterSource.Where(IsSliceTracer).Subscribe(OnUnregisterSource);
        }

        private string GetWriterPath(IOperationSlice slice, DateTime operationTime)
        {
            var job = slice.Job;
            // A successful slice that has warnings is named "Warning"; every other case uses the
            // result's own name.
            string status = slice.HasWarnings && slice.SliceResult == BaseResult.Success ? "Warning" : slice.SliceResult.ToString();
            // The name joins six parts with underscores: the timestamp extension minus its first
            // character, the operation type, the first four characters of the job ID, the slice Id
            // padded to two digits (3 becomes "03"), the short label and the status. A job ID
            // shorter than four characters makes Substring throw.
            var fileName = string.Join("_", pathTimestampProvider.GetDateTimeExtension(operationTime).Substring(1),
                job.JobType.OperationType,
                job.ID.Substring(0, 4),
                slice.Id.ToString("D2"),
                slice.ShortLabel,
                status) + ".log";
            return Path.Combine(profileFolderProvider.LogFolderParent, FileAndFolderNames.OperationControllerLogs, fileName);
        }

        private void OnRegisterSource(ITraceSource traceSource)
        {
            try
            {
                var slice = (IOperationSlice)traceSource.Properties[SliceKey];
                // DateTime.MinValue counts as an unset time and is replaced by the current local
                // time.
                DateTime operationTime = slice.Job.OperationTime == DateTime.MinValue ? DateTime.Now : slice.Job.OperationTime;
                // The time is stored so that unregistration rebuilds the name with exactly this
                // timestamp instead of taking a new one.
                traceSource.Properties[OperationTimeKey] = operationTime;
                
                string path = GetWriterPath(slice, operationTime);
                AddTextWriterObserver(traceSource, path);
            }
            catch { }
        }

        private void OnUnregisterSource(ITraceSource traceSource)
        {
            MoveIfPathChanged(traceSource, () =>
            {
                var slice = (IOperationSlice)traceSource.Properties[SliceKey];
                // This relies on OnRegisterSource having stored OperationTimeKey.
                DateTime operationTime = (DateTime)traceSource.Properties[OperationTimeKey];
                return GetWriterPath(slice, operationTime);
            });
        }

        public static ITraceSource CreateOperationSliceTraceSource(IOperationSlice slice)
        {
            // The name has the form type name, job ID and slice Id separated by colons. The
            // threshold is the lowest value a TraceLevel can hold.
            var tracer = new TraceSource($"{slice.GetType().Name}:{slice.Job.ID}:{slice.Id}") { Threshold = (TraceLevel)int.MinValue };
            // SliceKey must be set before RegisterSource, since IsSliceTracer filters on it when
            // the event is raised.
            tracer.Properties.Add(SliceKey, slice);

            TraceSourceManager.Instance.RegisterSource(tracer);

            return tracer;
        }

        public static void TraceSliceInfo(ITraceSource tracer, IOperationSlice slice, object caller, [CallerMemberName] string memberName = null)
        {
            var job = slice.Job;
            var details = new Dictionary<string, object>
            {
                { SliceKey, slice },
                { "Job.OperationType", job.JobType.OperationType }
            };

            // The banner shows the operation type and the slice label. memberName is passed on so
            // the caller's member is reported instead of this method.
            tracer.Banner(new[] { job.JobType.OperationType.ToString(), slice.ShortLabel }, caller, TraceLevel.Info, memberName);
            tracer.TraceSystemInfo(caller, props => { props["Information"] = details; }, memberName);
        }

        public static void TraceSliceInfo(IOperationSlice slice, object caller, [CallerMemberName] string memberName = null)
        {
            // Forwarding memberName keeps the original caller's name; otherwise CallerMemberName
            // would report "TraceSliceInfo".
            TraceSliceInfo(TraceContext.Current.Source, slice, caller, memberName);
        }

        public void Dispose()
        {
            unregisterSourceSubscription?.Dispose();
            registerSourceSubscription?.Dispose();
        }
    }
}
