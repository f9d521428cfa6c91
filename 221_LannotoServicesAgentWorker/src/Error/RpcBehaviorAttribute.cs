/*
 * Placed as an attribute on a service class, it is picked up as a service behaviour. When WCF
 * applies behaviours while the host opens, it calls ApplyDispatchBehavior, which registers this
 * one instance as a parameter inspector on every dispatch operation. WCF then calls BeforeCall
 * before each invocation.
 */
namespace Lannoto.Services.Agent.Worker.Error
{
    using System;
    using System.Collections.ObjectModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using Lannoto.Common.Tracing;

    /// <summary>
    /// Service behaviour of the agent's WCF service: each operation's call is traced by name as it
    /// arrives.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RpcBehaviorAttribute : Attribute, IServiceBehavior, IParameterInspector
    {
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// The single attribute instance is shared by all operations and calls, so it keeps no
        /// per-call state.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase dispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                // Dispatchers of other types have no endpoints to walk and are skipped.
                if (!(dispatcherBase is ChannelDispatcher dispatcher)) continue;
                foreach (EndpointDispatcher endpoint in dispatcher.Endpoints)
                {
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                    {
                        operation.ParameterInspectors.Add(this);
                    }
                }
            }
        }

        public object BeforeCall(string operationName, object[] inputs)
        {
            Tracer.Verbose(operationName, this, nameof(BeforeCall));
            // The null return is the correlation state WCF hands back to AfterCall, which ignores
            // it.
            return null;
        }

        public void AfterCall(string operationName, object[] outputs, object returnValue, object correlationState)
        {
        }
    }
}
