using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts.TraitDefinitions;

namespace Lannoto.Store.Kernel.Tracing {
    /// <summary>
    /// Creates the store's trace sources. Each carries the traits it traces for under "Traits"
    /// (an operation also under "StoreOperation") and is registered only once those are set, so
    /// OnRegisterSource listeners can pick their log file from them.
    /// </summary>
    public static class TraceManager {
        public const string TraitsKey = "Traits";
        public const string OperationKey = "StoreOperation";

        private sealed class ServiceTraits : IServiceTraits {
            public ServiceTraits(ServiceTypeTraits serviceType) { ServiceType = serviceType; }
            public CategoryTraits Category => CategoryTraits.Service;
            public ServiceTypeTraits ServiceType { get; }
            public override string ToString() => ServiceType.ToString();
        }

        public static ITraceSource CreateSource(ServiceTypeTraits serviceType) {
            return Register(new TraceSource($"StoreService.{serviceType}", false), new ServiceTraits(serviceType), null);
        }

        public static ITraceSource CreateSource(IOperationTraits operation) {
            return Register(new TraceSource($"StoreOperation.{operation.OperationType}.{operation.OperationId:N}", false), operation, operation);
        }

        /// <summary>
        /// A source of its own for one backup job, carrying the job's backup descriptor.
        /// </summary>
        public static ITraceSource CreateSource(System.Guid jobId, Lannoto.Store.Contracts.BackupOperationDescriptor descriptor) {
            var source = new TraceSource($"StoreJob.{jobId:N}", false);
            source.Properties["BackupDescriptor"] = descriptor;
            TraceSourceManager.Instance.RegisterSource(source);
            return source;
        }

        private static ITraceSource Register(TraceSource source, ITraits traits, IOperationTraits operation) {
            source.Properties[TraitsKey] = traits;
            if (operation != null) {
                source.Properties[OperationKey] = operation;
            }
            TraceSourceManager.Instance.RegisterSource(source);
            return source;
        }
    }
}
