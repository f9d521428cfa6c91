/*
 * Gives store trace sources log files chosen by the traits attached under the "Traits" property.
 * Registration and unregistration events are filtered by IsSblTracer. OnRegisterSource computes a
 * path from the trait category and attaches a text writer, logging any failure to the meta trace.
 * OnUnregisterSource recomputes the same path so MoveIfPathChanged can act on fields that changed
 * meanwhile, such as an operation's Status. Dispose ends both subscriptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Store.Contracts.TraitDefinitions;

namespace Lannoto.Providers.TracingLogProvider
{
    public class SblTraceManager : TraceManager, IDisposable
    {
        private const string OperationTracerFolder = "Ops";

        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IDisposable registerSourceSubscription;
        private readonly IDisposable unregisterSourceSubscription;

        public static bool IsSblTracer(ITraceSource tracer)
        {
            return tracer.HasProperties && tracer.Properties.ContainsKey("Traits");
        }

        public static bool IsSblServiceTracer(ITraceSource tracer)
        {
            // The "Traits" value must implement ITraits, or the cast throws.
            return IsSblTracer(tracer) && ((ITraits)tracer.Properties["Traits"]).Category == CategoryTraits.Service;
        }

        public SblTraceManager(IProfileFolderProvider profileFolderProvider)
        {
            this.profileFolderProvider = profileFolderProvider;
            Tracer.Info("Starting SBL trace manager", this);

            registerSourceSubscription = TraceSourceManager.Instance.OnRegisterSource.Where(IsSblTracer).Subscribe(OnRegisterSource);
            unregisterSourceSubscription = TraceSourceManager.Instance.OnUnregisterSource.Where(IsSblTracer).Subscribe(OnUnregisterSource);
        }

        private string GetTraceSourcePath(ITraceSource traceSource)
        {
            ITraits traits = (ITraits)traceSource.Properties["Traits"];
            string directory;
            string fileName;
            // Each category picks its own folder and name; any other category throws
            // NotSupportedException, which OnRegisterSource catches and logs.
            switch (traits.Category)
            {
                case CategoryTraits.Service:
                    directory = Path.Combine(profileFolderProvider.LogFolderParent, "StoreService");
                    fileName = $"{((IServiceTraits)traits).ServiceType}.log";
                    break;

                case CategoryTraits.Operation:
                    directory = Path.Combine(profileFolderProvider.LogFolderParent, "StoreService", OperationTracerFolder);
                    IOperationTraits opTraits = (IOperationTraits)traits;
                    // The quoted separators give names of the form yyyy-MM-dd HH-mm-ss with no
                    // colons. ":N" writes the Guid as 32 hex digits without hyphens. Because
                    // Status is part of the name, a status change yields a different path at
                    // unregistration.
                    fileName = $"{opTraits.StartTime:yyyy'-'MM'-'dd' 'HH'-'mm'-'ss}_{opTraits.OperationType}_{opTraits.OperationId:N}_{opTraits.Status}.log";
                    break;

                case CategoryTraits.SanityCheck:
                    directory = profileFolderProvider.VerificationFolder;
                    ISanityCheckTraits scTraits = (ISanityCheckTraits)traits;
                    fileName = $"{scTraits.BackupDescriptor.BackupVersionTime:yyyy'-'MM'-'dd' 'HH'-'mm'-'ss}_Sanity_{scTraits.JobId:N}.txt";
                    break;

                default:
                    throw new NotSupportedException($"Trace trait {traits.Category} is not supported");
            }

            return Path.Combine(directory, fileName);
        }

        private void OnRegisterSource(ITraceSource traceSource)
        {
            try
            {
                string path = GetTraceSourcePath(traceSource);
                AddTextWriterObserver(traceSource, path);
            }
            catch (Exception ex)
            {
                DefaultSources.MetaTrace.Error("Failed to register trace source " + traceSource?.Name, ex, this);
            }
        }

        private void OnUnregisterSource(ITraceSource traceSource)
        {
            // GetTraceSourcePath is reused as-is, so the final name reflects the traits as they
            // stand when the source is unregistered.
            MoveIfPathChanged(traceSource, GetTraceSourcePath);
        }

        public void Dispose()
        {
            // Ending the subscriptions stops new sources from getting writers or moved files.
            registerSourceSubscription?.Dispose();
            unregisterSourceSubscription?.Dispose();
        }
    }
}
