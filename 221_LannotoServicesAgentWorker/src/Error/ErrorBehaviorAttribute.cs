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
    /// Service behaviour of the agent's WCF service: every channel dispatcher gets an error handler
    /// that traces an exception an operation lets through; the fault that WCF returns stays as it is.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ErrorBehaviorAttribute : Attribute, IServiceBehavior, IErrorHandler
    {
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase dispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                (dispatcherBase as ChannelDispatcher)?.ErrorHandlers.Add(this);
            }
        }

        public bool HandleError(Exception error)
        {
            Tracer.Error("Unhandled service error", error, this, nameof(HandleError));
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }
    }
}
