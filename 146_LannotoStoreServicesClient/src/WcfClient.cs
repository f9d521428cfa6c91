using System;
using Lannoto.Common.Tracing;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Services.Client
{
    /// <summary>
    /// Wcf Client wrapping 
    /// </summary>
    public class WcfClient<T> : ClientBase<T> where T:class
    {
        public readonly Guid InstanceId = Guid.NewGuid();

        protected ITraceSource Tracer = TraceContext.Current.Source;

        static WcfClient()
        {
            // Mono's WCF finds the configured endpoint's contract type by its name: Type.GetType, then
            // GetTypes() of every loaded assembly, which throws on an assembly naming a type Mono lacks
            // (EventRecord, in the engine). So under Mono the name of T resolves to T's assembly first.
            if (Type.GetType("Mono.Runtime") != null)
                AppDomain.CurrentDomain.TypeResolve += (_, args) => args.Name == typeof(T).FullName ? typeof(T).Assembly : null;
        }

        public WcfClient(string endpointConfigurationName) : base(endpointConfigurationName)
        {
            // Hooks lifecycle events before Open, so the Opened handler can attach to the inner
            // channel.
            InitClient();
        }

        public WcfClient(string endpointConfigurationName, string host) : 
            this(endpointConfigurationName, BuildEndpointAddress(endpointConfigurationName, host))
        {
            
        }

        public WcfClient(string endpointConfigurationName, EndpointAddress endpointAddress) : base(endpointConfigurationName, endpointAddress)
        {
            InitClient();
        }

        static public EndpointAddress BuildEndpointAddress(string endpointConfigurationName, string host)
        {
            var epAddr = WcfInfo<T>.ForEndpointConfiguration(endpointConfigurationName).Endpoint.Address;
            var uriBuilder = new UriBuilder(epAddr.Uri) { Host = host };
            return new EndpointAddress(uriBuilder.Uri, epAddr.Identity);
        }

        private void InitClient()
        {
            // Every close, fault or explicit Close raises AnySortOfClose, so subscribers can be
            // told more than once for a single shutdown.
            ChannelFactory.Opening += (_sender, _args) => Tracer.Trace($"Channel Opening ({Name})");
            ChannelFactory.Opened += (_sender, _args) => Tracer.Trace($"Channel Opened ({Name})");
            ChannelFactory.Closing += (_sender, _args) =>
            {
                Tracer.Trace($"Channel Closing ({Name})");
                AnySortOfClose?.Invoke(this, _args);
            };
            ChannelFactory.Closed += (_sender, _args) =>
            {
                Tracer.Debug($"Channel Closed ({Name})");
                AnySortOfClose?.Invoke(this, _args);
            };
            ChannelFactory.Faulted += (_sender, _args) =>
            {
                Tracer.Warn($"Channel Faulted ({Name})");
                AnySortOfClose?.Invoke(this, _args);
            };
        }

        /// <summary>
        /// The inner channel exists only once the factory has opened, so its handlers are attached
        /// after the open (Mono raises the factory's Opened before its inner factory is open, and
        /// the inner channel cannot be made there).
        /// </summary>
        public new void Open()
        {
            base.Open();
            InnerChannel.Closing += (__sender, __args) =>
            {
                Tracer.Trace($"InnerChannel Closing ({Name})");
                AnySortOfClose?.Invoke(this, __args);
            };
            InnerChannel.Closed += (__sender, __args) =>
            {
                Tracer.Debug($"InnerChannel Closed ({Name})");
                AnySortOfClose?.Invoke(this, __args);
            };
            InnerChannel.Faulted += (__sender, __args) =>
            {
                Tracer.Warn($"InnerChannel Faulted ({Name})");
                AnySortOfClose?.Invoke(this, __args);
            };
        }

        public new T Channel
        {
            get
            {
                return base.Channel;
            }
        }

        public string Name
        {
            get
            {
                // The instance id keeps names unique among clients on the same endpoint.
                return $"{Endpoint?.Name ?? "unknown_client"}-{InstanceId:N}";
            }
        }

        public event EventHandler AnySortOfClose;

        /// <summary>
        /// This hides the base Close instead of overriding it. Only calls made through this type
        /// raise the event first.
        /// </summary>
        public new virtual void Close()
        {
            AnySortOfClose?.Invoke(this, EventArgs.Empty);
            base.Close();
        }
    }
}
