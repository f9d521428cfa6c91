/*
 * Builds WCF client channels for contract T as a Castle Windsor component activator, and tears
 * them down again when the container releases them. Instantiate tries each remote host in turn by
 * rewriting the host of the configured endpoint address. If every host fails, it falls back to the
 * configured endpoint, and it throws the collected errors only when that fails too. Each opened
 * client is stored under its channel, so that InternalDestroy can find the owning client from the
 * released channel, close it and abort it if closing throws. BeforeOpen attaches
 * TraceErrorsBehavior, whose inspector traces fault replies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.ComponentActivator;
using Castle.MicroKernel.Context;

using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Services.Client.IOC
{

    internal class WcfClientActivator<T>: DefaultComponentActivator
        where T: class
    {
        #region Fields

        /// <summary>
        /// Maps each channel handed to the container back to the WcfClient that owns it.
        /// Instantiate adds entries and InternalDestroy removes them, and the concurrent dictionary
        /// lets both do so without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<T, WcfClient<T>> _clients;

        #endregion

        #region Constructors

        public WcfClientActivator(ComponentModel model,
                                  IKernelInternal kernel,
                                  ComponentInstanceDelegate onCreation,
                                  ComponentInstanceDelegate onDestruction)
            : base(model, kernel, onCreation, onDestruction)
        {
            _clients = new ConcurrentDictionary<T, WcfClient<T>>();
        }
       
        #endregion

        #region Methods

        /// <summary>
        /// Overridable hook, called only after the client has opened and been registered in
        /// _clients.
        /// </summary>
        protected virtual void AfterOpen(WcfClient<T> client)
        {
            Tracer.Info("Opened client " + client.Name, this);
        }

        private static UriBuilder GetUriBuilder(string endpointConfigurationName)
        {
            WcfClient<T> client = null;
            try
            {
                client = new WcfClient<T>(endpointConfigurationName);
                return new UriBuilder(client.Endpoint.Address.Uri);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to get URI for endpoint '" + endpointConfigurationName + "'", ex);
                throw;
            }
            finally
            {
                client?.Close();
            }

        }

        /// <summary>
        /// Reads the endpoint configuration name and the optional host list from the creation
        /// arguments. It returns the channel proxy rather than the WcfClient wrapper, so callers
        /// see only T.
        /// </summary>
        protected override object Instantiate(CreationContext context)
        {
            var endpointConfigurationName = (string)context.AdditionalArguments["endpointConfigurationName"];
            var remoteAddresses = (List<string>)context.AdditionalArguments["remoteAddresses"];

            Aggregator agg = null;
            WcfClient<T> client = null;

            // A null or empty list goes straight to the configured endpoint with no try/catch, so
            // a failure there reaches the caller directly rather than through the aggregator.
            if (remoteAddresses != null && remoteAddresses.Any())
            {
                foreach (string remoteAddress in remoteAddresses)
                {
                    try
                    {
                        // A fresh builder is taken for every host, since the next line overwrites
                        // its Host.
                        var builder = GetUriBuilder(endpointConfigurationName);
                        builder.Host = remoteAddress;
                        // The identity is given explicitly, so the expected service DNS identity
                        // stays the same whatever host is substituted.
                        var address = new EndpointAddress(builder.Uri, new DnsEndpointIdentity("vellarel-vmb9-sbl3services"));

                        client = new WcfClient<T>(endpointConfigurationName, address);
                        BeforeOpen(client);
                        client.Open();

                        // The current trace source is captured once, so the channel event
                        // handlers, which run later, log through the source that was active at
                        // creation.
                        var tracer = TraceContext.Current.Source;
                        client.InnerChannel.Closing += (_sender, _args) =>
                        {
                            tracer.Trace("Channel Closing (" + client.Name + ")", this);
                        };
                        client.InnerChannel.Closed += (_sender, _args) =>
                        {
                            tracer.Debug("Channel Closed (" + client.Name + ")", this);
                        };
                        client.InnerChannel.Faulted += (_sender, _args) =>
                        {
                            tracer.Warn("Channel Faulted (" + client.Name + ")", this);
                        };

                        // Stops at the first host that opens, leaving client set.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // The aggregator is created on the first failure, so it is non-null
                        // whenever every host has failed.
                        if (agg == null)
                        {
                            agg = new Aggregator();
                        }
                        agg.Add(ex);
                        Tracer.Warn("Failed to connect " + ex.Message, this);

                        // client connection failed, start over again
                        client = null;
                    }
                }
            }
            else
            {
                client = new WcfClient<T>(endpointConfigurationName);
                BeforeOpen(client);
                client.Open();

                var tracer = TraceContext.Current.Source;
                client.InnerChannel.Closing += (_sender, _args) => { tracer.Trace("Channel Closing (" + client.Name + ")", this); };
                client.InnerChannel.Closed += (_sender, _args) => { tracer.Debug("Channel Closed (" + client.Name + ")", this); };
                client.InnerChannel.Faulted += (_sender, _args) => { tracer.Warn("Channel Faulted (" + client.Name + ")", this); };
            }

            // we still don't have a connection, attempt one specific without any fake services
            if (client == null)
            {
                // Reached only when every remote host failed, because the else branch either sets
                // client or throws. This fallback attaches no channel event handlers.
                Tracer.Error("Failed to create client, attempting the default", this);

                try
                {
                    client = new WcfClient<T>(endpointConfigurationName);
                    BeforeOpen(client);
                    client.Open();
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to connect " + ex.Message, this);
                    // agg is non-null here, because only the failed-host loop leads to this point.
                    agg.Add(ex);

                    // client connection failed, start over again
                    client = null;
                }
            }

            // last attempt, throw the exception
            if (client == null)
            {
                // Both the host attempts and the fallback have failed, so the collected exceptions
                // are thrown here.
                agg.ThrowIfAny(false);
            }

            // TryAdd fails only if the same channel object is already tracked. In that case the
            // new client is closed before throwing, so no open client is left untracked.
            if (!_clients.TryAdd(client.Channel, client))
            {
                client.Close();
                throw new InvalidOperationException();
            }

            AfterOpen(client);

            // This channel is the instance InternalDestroy later receives and uses as the
            // dictionary key.
            return client.Channel;
        }

        /// <summary>
        /// Runs before every Open, because a WCF channel factory applies its credentials and
        /// endpoint behaviors when it opens. It sets the client certificate from the cache, sets
        /// the service-certificate checking options and adds the error-tracing behavior.
        /// </summary>
        private void BeforeOpen(WcfClient<T> client)
        {
            client.ChannelFactory.Credentials.ClientCertificate.Certificate = Utils.CertificateCache.Instance.GetCertificate("vellarel-vmb9-sbl3services");
            client.ChannelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            client.ChannelFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

            client.ChannelFactory.Endpoint.EndpointBehaviors.Add(new TraceErrorsBehavior());
        }

        /// <summary>
        /// Overridable hook, called just before Close inside the try, so an exception thrown here
        /// also leads to Abort.
        /// </summary>
        protected virtual void BeforeClose(WcfClient<T> client)
        {
            Tracer.Info("Closing client " + client.Name, this);
        }

        /// <summary>
        /// Base destruction runs first. The owning client is then looked up by the channel, and
        /// unknown instances are only traced. Dispose runs after either Close or Abort.
        /// </summary>
        protected override void InternalDestroy(object instance)
        {
            base.InternalDestroy(instance);

            WcfClient<T> client;
            if (!_clients.TryRemove((T)instance, out client))
            {
                Tracer.Info("Could not destroy WCF client, instance not found", this);
                return;
            }

            // Reference check that the stored client really owns this instance.
            if (client.Channel != instance)
            {
                throw new NotSupportedException("Unexpected code path");
            }

            try
            {
                BeforeClose(client);

                client.Close();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to close client ", ex, this);
                client.Abort();
            }

            ((IDisposable)client).Dispose();
        }

        #endregion

        /// <summary>
        /// Client message inspector that logs fault replies with the endpoint name.
        /// BeforeSendRequest returns null, so AfterReceiveReply receives a null correlation state,
        /// which it ignores.
        /// </summary>
        public class TracingErrorMessageInspector:
            IClientMessageInspector
        {
            #region Fields

            private readonly ServiceEndpoint _endpoint;
            private readonly ITraceSource _tracer;

            #endregion

            #region Constructors

            public TracingErrorMessageInspector(ServiceEndpoint endpoint)
            {
                // Captured when the behavior is applied, which happens while the channel factory
                // opens.
                _tracer = TraceContext.Current.Source;
                _endpoint = endpoint;

                _tracer.Verbose("Inspecting " + _endpoint.Name, this);
            }

            #endregion

            #region Methods

            public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
            {
                // Only fault replies are traced; all other replies pass through untouched.
                if (reply.IsFault)
                {
                    _tracer.Warn("Fault in reply", new Dictionary<string, object>() {
                        { "Endpoint", _endpoint.Name },
                        { "Reply", reply }
                    },this);
                }
            }

            public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
            {
                return null;
            }

            #endregion
        }

        /// <summary>
        /// Endpoint behavior with a client-side effect only. Its binding, dispatch and validation
        /// members are empty.
        /// </summary>
        public class TraceErrorsBehavior:
            IEndpointBehavior
        {
            #region Methods

            public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
            {}

            /// <summary>
            /// Adds one new inspector for each endpoint this behavior is applied to.
            /// </summary>
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                var inspector = new TracingErrorMessageInspector(endpoint);

                clientRuntime.ClientMessageInspectors.Add(inspector);
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {}

            public void Validate(ServiceEndpoint endpoint)
            {}

            #endregion
        }

    }
}
