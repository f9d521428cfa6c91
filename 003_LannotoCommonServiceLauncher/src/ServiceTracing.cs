/*
 * Gives each named trace source its own log file plus console output. ConfigureCommonTracer
 * subscribes to source registrations and runs Configure for every source that carries a TracerName
 * property. InitTraceSource creates a source with that property and registers it, which triggers
 * the subscription. Start calls ConfigureCommonTracer first so the subscription is in place when
 * the ServiceLog source registers.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Lannoto.Common.ServiceLauncher
{
    class ServiceTracing
    {
        public static string componentNameKey = "TracerName";
        public static string tracerPathKey = "TracerPath";

        public static void ConfigureCommonTracer()
        {
            // The filter admits only sources that carry a TracerName property; other registered
            // sources get no file or console output from here.
            TraceSourceManager.Instance.OnRegisterSource
                .Where(source => source.HasProperties && source.Properties.ContainsKey(componentNameKey))
                .Subscribe(
                    source => { Configure(source); }
            );
        }

        public static void Configure(ITraceSource tracer)
        {
            string logDir = GetBaseDir();

            if (!Directory.Exists(logDir))
            {
                // Creates every missing folder in the chain, including the Lannoto folder on a
                // first run.
                Directory.CreateDirectory(logDir);
            }

            // Each component writes its own log file, e.g. "ServiceLog" writes ServiceLog.log
            // under CommonApplicationData\Lannoto\ServiceLauncher.
            string logFileName = (string)tracer.Properties[componentNameKey] + ".log";
            string logFilePath = Path.Combine(logDir, logFileName);

            TextWriterObserver writer = new TextWriterObserver(logFilePath);
            // The file writer is tied to the tracer's disposal, so the log file is released
            // together with the source.
            tracer.AlsoDispose(writer);

            tracer.TraceItems.Subscribe(writer);
            tracer.TraceItems.Subscribe(DefaultObservers.Console);

            // Records the resolved file path on the source under TracerPath.
            tracer.Properties[tracerPathKey] = logFilePath; //log path for physical log file
        }

        public static string GetBaseDir()
        {
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonData, "Lannoto", "ServiceLauncher");
        }

        public static TraceSource InitTraceSource(string componentString)
        {
            TraceSource source = new TraceSource(componentString, false);
            // Sets the TracerName property before registering, which makes the source pass the
            // filter in ConfigureCommonTracer.
            source.Properties.Add(componentNameKey, componentString);

            TraceSourceManager.Instance.RegisterSource(source);

            return source;
        }
    }
}
