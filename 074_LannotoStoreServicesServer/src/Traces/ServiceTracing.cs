/*
 * Routes the service's trace items and the meta trace into daily log files through a rolling text
 * writer. Initialize must run first and writes into a default folder chosen by platform. Setup
 * then moves to the configured folder, either reusing the startup writer or building a new one and
 * disposing the startup one. Writers and subscriptions sit on two stacks that DisposeAll empties,
 * and Shutdown clears both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Services.Server.Settings;

namespace Lannoto.Store.Services.Server.Traces
{
	using Common.Tracing;

	public static class ServiceTracing
    {
        public static readonly ITraceSource Tracer = new TraceSource("StoreService", true);

        private const string ServiceTracerPattern = "{0:yyyy'-'MM'-'dd}_StoreService.log";

        private static DateTime TracerDate;

        private static readonly string ResolvedInitialTracesFolder;

        /// <summary>
        /// Read by GetTraceFileName on every roll, so any writer made here names its next file in
        /// whatever folder is current at that moment.
        /// </summary>
        internal static string TracesFolder;

        static ServiceTracing()
        {
            var platformType = Environment.OSVersion.Platform;
            TracerDate = DateTime.Today;

            string initialTracesFolder;
            if (platformType == PlatformID.Unix)
            {
                initialTracesFolder = @"%HOME%/Lannoto/StoreService/Logs/";
            }
            else if (platformType == PlatformID.Win32S ||
                     platformType == PlatformID.Win32Windows ||
                     platformType == PlatformID.Win32NT ||
                     platformType == PlatformID.WinCE)
            {
                initialTracesFolder = @"%PROGRAMDATA%\Lannoto\StoreService\Logs\";
            }
            else
            {
                // This is thrown from the static constructor, so the first use of the class fails
                // with a TypeInitializationException wrapping it.
                throw new NotSupportedException($"Platform type: {platformType} is not supported");
            }
            ResolvedInitialTracesFolder = Environment.ExpandEnvironmentVariables(initialTracesFolder);
        }

        private static bool ShouldRollTracer(RollingTextWriterObserver.RollArgs rollArgs)
        {
            // Rolls once the open file was created on a different local day than TracerDate. For
            // example, a file created yesterday counts as due for a roll today.
            return rollArgs.CreationTime.LocalDateTime.Date != TracerDate;
        }

        private static string GetTraceFileName()
        {
            TracerDate = DateTime.Today;
            var filename = string.Format(ServiceTracerPattern, TracerDate);

            // Created on each call so the folder exists before the file opens, even if it was
            // removed while running or changed by Setup.
            Directory.CreateDirectory(TracesFolder);
            return Path.Combine(TracesFolder, filename);
        }

        private static void SetupTracer(string tracesFolder, Stack<IDisposable> disposables)
        {
            if (!Directory.Exists(tracesFolder))
            {
                Directory.CreateDirectory(tracesFolder);
            }

            var rollingTextWriter = new RollingTextWriterObserver(ShouldRollTracer, GetTraceFileName);
            // The writer is pushed before its subscriptions, so DisposeAll pops and ends the
            // subscriptions before it disposes the writer they feed.
            disposables.Push(rollingTextWriter);
            disposables.Push(Tracer.TraceItems.Subscribe(rollingTextWriter));

			// Also log meta traces
			disposables.Push(DefaultSources.MetaTrace.TraceItems.Subscribe(rollingTextWriter));
        }

        public static void Initialize()
        {
            // Setup file tracing while still in unknown config folder
            TracesFolder = ResolvedInitialTracesFolder;
            SetupTracer(ResolvedInitialTracesFolder, InitialDisposables);
        }

        public static void Setup(IServiceSettings settings)
        {
            // Swap while locating of for actual LogsFolder
            TracesFolder = settings.LogsFolder;

            if (TracesFolder == ResolvedInitialTracesFolder)
            {
                // just swap initial logging and normal logging
                var disposables = NormalDisposables;
                // The swap moves the startup writer into NormalDisposables. The former normal
                // stack, empty on a first call, is left in InitialDisposables to be disposed
                // below.
                NormalDisposables = InitialDisposables;
                InitialDisposables = disposables;
            }
            else
            {
                // Logged before the new writer exists, so this line lands in the startup log file.
                Tracer.Info("Tracing to: " + TracesFolder, typeof(ServiceTracing));
                // setup normal tracers
                SetupTracer(TracesFolder, NormalDisposables);
            }

            // at this point InitialDisposables is all we need so dispose of the rest
            DisposeAll(InitialDisposables);

			Tracing.InitTracer(DefaultSources.Main);

	        // Sources registered later that carry the operation property key are handed to
	        // OperationTracing. Keeping the subscription in NormalDisposables lets Shutdown end
	        // it.
	        NormalDisposables.Push(TraceSourceManager.Instance.OnRegisterSource
		        .Where(
					source => source.HasProperties && source.Properties.ContainsKey(OperationTracing.OperationPropKey))
		        .Subscribe(source =>
		        {
			        OperationTracing.Configure(source);
		        }));

			NormalDisposables.Push(TraceSourceManager.Instance.OnUnregisterSource
				.Where(
					source => source.HasProperties && source.Properties.ContainsKey(OperationTracing.OperationPropKey))
				.Subscribe(source =>
				{
					OperationTracing.Unconfigure(source);
				}));
		}

        private static Stack<IDisposable> InitialDisposables = new Stack<IDisposable>();
        private static Stack<IDisposable> NormalDisposables = new Stack<IDisposable>();

        /// <summary>
        /// Dispose all tracers we may have created
        /// </summary>
        private static void DisposeAll(Stack<IDisposable> disposables)
        {
            try
            {
                // Popping until empty leaves the stack reusable and disposes items in reverse
                // order of creation. A failing Dispose is logged and the loop moves on.
                while (disposables.Count > 0)
                {
                    var disposable = disposables.Pop();
                    try
                    {
                        disposable.Dispose();
                    }
                    catch (Exception exception)
                    {
                        Tracer.Warn("Failed to dispose", disposable, exception, typeof(ServiceTracing));
                    }
                }
            }
            catch (Exception exception)
            {
                Tracer.Warn("Failed to dispose all", exception, typeof(ServiceTracing));
            }
        }

        public static void Shutdown()
        {
            // The normal stack is disposed first. Setup empties InitialDisposables, so it still
            // holds the startup writer only if Setup never ran.
            DisposeAll(NormalDisposables);
            DisposeAll(InitialDisposables);
        }
    }
}
