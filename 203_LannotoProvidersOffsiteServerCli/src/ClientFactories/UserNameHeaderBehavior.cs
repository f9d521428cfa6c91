using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lannoto.Providers.OffsiteServer.Client.ClientFactories
{
    /// <summary>
    /// Mono only: Mono's WCF has no message security, so the control channel's user-name credential
    /// (the factory's ClientCredentials.UserName) travels in two message headers instead, on a
    /// channel without security that the offsite server opens on its loopback address only. The
    /// server's UserNameHeaderBehavior (264) hands them to the same validator message security uses.
    /// </summary>
    public class UserNameHeaderBehavior : IEndpointBehavior, IClientMessageInspector
    {
        public const string Namespace = "urn:lannoto:offsite:control-credential";
        public const string UserNameHeader = "UserName";
        public const string PasswordHeader = "Password";

        private ClientCredentials credentials;

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            credentials = endpoint.Behaviors.Find<ClientCredentials>();
            clientRuntime.MessageInspectors.Add(this);
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            request.Headers.Add(MessageHeader.CreateHeader(UserNameHeader, Namespace, credentials?.UserName.UserName));
            request.Headers.Add(MessageHeader.CreateHeader(PasswordHeader, Namespace, credentials?.UserName.Password));
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>
    /// The same, named in a program's WCF client configuration (behaviorExtensions), for clients
    /// made from configuration under Mono, such as the agent's AOS client (107's AosClient).
    /// </summary>
    public class UserNameHeaderElement : BehaviorExtensionElement
    {
        public override Type BehaviorType => typeof(UserNameHeaderBehavior);

        protected override object CreateBehavior() => new UserNameHeaderBehavior();
    }
}
