/*
 * Sends each registered trace source that carries a component-name property to the console and to
 * its own log file in a shared application-data folder. InitTraceSource sets that property before
 * it registers a source, so its sources pass the filter that ConfigureCommonTracer installs.
 * Configure then stores the chosen file path back on the source.
 */
namespace Lannoto.Common.JobScheduler.Logging {
    using System;
    using System.IO;
    using System.Reactive.Linq;

    using Tracing;
    using Tracing.Observers;
    using Tracing.Sources;

    internal class ServiceTracing {
        public static string componentNameKey = "TracerName";
        public static string tracerPathKey = "TracerPath";

        public static string logPathOverrideKey = "LogPathOverride";

        public static string addTimeStampKey = "AddTimeStamp";

        public static void ConfigureCommonTracer() {
            TraceSourceManager.Instance.OnRegisterSource
                              .Where(source => source.HasProperties && source.Properties.ContainsKey(componentNameKey))
                              .Subscribe(source => Configure(source));
        }

        public static void Configure(ITraceSource tracer) {
            var baseDir = GetBaseDir();
            if (!Directory.Exists(baseDir)) {
                Directory.CreateDirectory(baseDir);
            }

            // For example, a component named Worker logs to Worker.log in the base directory, so
            // two sources with the same name share one path.
            var filename = tracer.Properties[componentNameKey] + ".log";
            var path = Path.Combine(baseDir, filename);

            var textObserver = new TextWriterObserver(path);

            tracer.AlsoDispose(textObserver);
            tracer.TraceItems.Subscribe(textObserver);
            tracer.TraceItems.Subscribe(DefaultObservers.Console);

            // Stores the resolved path on the tracer under the path key, so callers can read where
            // its log is written.
            tracer.Properties[tracerPathKey] = path;
        }

        public static string GetBaseDir() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannoto", "JobScheduler");
        }

        public static TraceSource InitTraceSource(string componentString) {
            var source = new TraceSource(componentString, false);
            source.Properties.Add(componentNameKey, componentString);
            TraceSourceManager.Instance.RegisterSource(source);
            return source;
        }
    }
}
