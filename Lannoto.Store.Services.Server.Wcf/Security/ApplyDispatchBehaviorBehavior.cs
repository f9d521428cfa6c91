using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lannoto.Store.Services.Server.Wcf.Security
{
    /// <summary>
    /// A service behaviour that hands each channel dispatcher of the host to the given action when
    /// the host opens (for example to add an error handler to every dispatcher).
    /// </summary>
    public class ApplyDispatchBehaviorBehavior : IServiceBehavior
    {
        private readonly Action<ServiceDescription, ServiceHostBase, ChannelDispatcher> apply;

        public ApplyDispatchBehaviorBehavior(Action<ServiceDescription, ServiceHostBase, ChannelDispatcher> apply)
        {
            this.apply = apply;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var dispatcher in serviceHostBase.ChannelDispatchers)
            {
                if (dispatcher is ChannelDispatcher channelDispatcher)
                {
                    apply(serviceDescription, serviceHostBase, channelDispatcher);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
