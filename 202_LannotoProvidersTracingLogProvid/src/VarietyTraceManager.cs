/*
 * Keeps one trace source and one log provider for each value of TVariety, each created on first
 * request and cached under a lock. Registering a source with TraceSourceManager raises an event,
 * and the constructor's filtered subscription answers it with OnRegisterSource, which attaches a
 * file observer at the path the subclass supplies through GetWriterPath. The main variety's file
 * also receives the Main and MetaTrace default sources. Dispose releases the providers, then the
 * sources, then the subscription.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.TracingLogProvider
{
    public abstract class VarietyTraceManager<TVariety> : TraceManager, IDisposable where TVariety : struct
    {
        private readonly Dictionary<TVariety, TraceSource> traceSources = new Dictionary<TVariety, TraceSource>();
        private readonly Dictionary<TVariety, ILogProvider> logProviders = new Dictionary<TVariety, ILogProvider>();

        public const string VarietyKey = "Variety";

        private readonly IDisposable registerSourceSubscription;

        protected readonly TVariety MainVariety;

        public VarietyTraceManager(TVariety mainVariety)
        {
            MainVariety = mainVariety;
            // The subscription is made in the constructor, so it is already active when Initialize
            // registers the main source.
            registerSourceSubscription = TraceSourceManager.Instance.OnRegisterSource.Where(s => s.HasProperties && s.Properties.ContainsKey(VarietyKey)).Subscribe(OnRegisterSource);
        }

        public void Initialize()
        {
            // Creates and registers the main variety's source, which in turn attaches its file and
            // the default-source feeds.
            GetTraceSource(MainVariety);
        }

        public ITraceSource GetTraceSource(TVariety variety)
        {
            lock (this)
            {
                TraceSource source;

                if (!traceSources.TryGetValue(variety, out source))
                {
                    // The name is the variety value followed by its full type name, so the value
                    // Foo of My.Kind gives "Foo[My.Kind]".
                    source = new TraceSource($"{variety}[{variety.GetType().FullName}]", false) { Threshold = TraceLevel.All };
                    source.Properties.Add(VarietyKey, variety);
                    TraceSourceManager.Instance.RegisterSource(source);
                    traceSources.Add(variety, source);
                }

                return source;
            }
        }

        public ILogProvider GetLogProvider(TVariety variety)
        {
            lock (this)
            {
                ILogProvider provider;

                if (!logProviders.TryGetValue(variety, out provider))
                {
                    // The provider is built on the cached source for the same variety, so both
                    // share one file.
                    provider = new TraceLogProvider(GetTraceSource(variety), true);
                    logProviders.Add(variety, provider);
                }

                return provider;
            }
        }

        private void OnRegisterSource(ITraceSource traceSource)
        {
            try
            {
                // A registered source whose Variety value is not a TVariety fails this cast and is
                // skipped by the empty catch.
                TVariety variety = (TVariety)traceSource.Properties[VarietyKey];
                string writerPath = GetWriterPath(variety);

                var observer = AddTextWriterObserver(traceSource, writerPath);

                // object.Equals compares the boxed values, since TVariety is only constrained to
                // struct.
                if (object.Equals(variety, MainVariety))
                {
                    traceSource.AlsoDispose(DefaultSources.Main.TraceItems.Subscribe(observer));
                    traceSource.AlsoDispose(DefaultSources.MetaTrace.TraceItems.Subscribe(observer));
                }
            }
            catch
            {
            }
        }

        protected abstract string GetWriterPath(TVariety variety);

        /// <summary>
        /// Providers are disposed before the sources they write to. Any exception is written to the
        /// console and not rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                lock (this)
                {
                    foreach (var provider in logProviders.Values)
                        provider.Dispose();

                    logProviders.Clear();

                    foreach (var traceSource in traceSources.Values)
                        traceSource.Dispose();

                    traceSources.Clear();

                    registerSourceSubscription?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to dispose loggers/tracers: " + ex);
            }
        }
    }
}
