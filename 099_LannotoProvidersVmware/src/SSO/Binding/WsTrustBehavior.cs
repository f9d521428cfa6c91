/*
 * Attaches an already-issued SAML token to outgoing WCF requests by adding a client message
 * inspector to the endpoint. At each send the inspector adds a WS-Security "Security" header and
 * writes the token element into it as-is. The behavior only affects the client side; the other
 * endpoint hooks do nothing.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace Lannoto.Providers.Vmware.SSO.Binding
{
    /// <summary>
    /// Puts the SAML token issued by SSO into the WS-Security header of every request the channel
    /// sends. Without a token the requests go out unchanged.
    /// </summary>
    public class WsTrustBehavior : IEndpointBehavior
    {
        /// <summary>
        /// WS-Security 1.0 secext namespace, which the receiver uses to recognise the header.
        /// </summary>
        private const string WsseNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private readonly XmlElement rawToken;

        public WsTrustBehavior(XmlElement rawToken)
        {
            this.rawToken = rawToken;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // With a null token no inspector is registered, so the channel sends plain requests.
            if (rawToken != null)
                clientRuntime.ClientMessageInspectors.Add(new TokenInspector(rawToken));
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        private class TokenInspector : IClientMessageInspector
        {
            private readonly XmlElement token;

            public TokenInspector(XmlElement token)
            {
                this.token = token;
            }

            /// <summary>
            /// A new header is added to every outgoing message; returning null means
            /// AfterReceiveReply gets no correlation state.
            /// </summary>
            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                request.Headers.Add(new SecurityHeader(token));
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
            }
        }

        private class SecurityHeader : MessageHeader
        {
            private readonly XmlElement token;

            public SecurityHeader(XmlElement token)
            {
                this.token = token;
            }

            public override string Name => "Security";

            public override string Namespace => WsseNamespace;

            /// <summary>
            /// The receiver must process this header or fault the call; it may not ignore it.
            /// </summary>
            public override bool MustUnderstand => true;

            protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
            {
                // The token element becomes the sole child of the Security header, written
                // unchanged.
                token.WriteTo(writer);
            }
        }
    }
}
