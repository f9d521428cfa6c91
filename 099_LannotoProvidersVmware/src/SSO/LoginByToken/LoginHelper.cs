/*
 * Creates a WCF channel to a VimPortType service at the given URL, attaching a WsTrustBehavior
 * built from rawToken and passing the optional username, password and signing certificate to
 * SamlTokenHelper along with the factory's Credentials. It returns the channel together with its
 * factory so that the caller can close the factory when done.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Vim25Api;
using System.Xml;
using Lannoto.Providers.Vmware.SSO.Binding;

namespace Lannoto.Providers.Vmware.SSO.LoginByToken
{
    class LoginHelper
    {
        public static (VimPortType, ChannelFactory<VimPortType>) GetVimService(string url, string username = null, string password = null, X509Certificate2 signingCertificate = null, XmlElement rawToken = null)
        {
            var binding = SamlTokenHelper.GetWcfBinding();
            var remoteAddress = new EndpointAddress(url);
            var tokenFactory = new ChannelFactory<VimPortType>(binding, remoteAddress);

            // The behavior and the credentials are set before CreateChannel, because a
            // ChannelFactory opens on its first channel and cannot be changed after that.
            tokenFactory.Endpoint.Behaviors.Add(new WsTrustBehavior(rawToken));
            SamlTokenHelper.SetCredentials(username, password, signingCertificate, tokenFactory.Credentials);

            return (tokenFactory.CreateChannel(), tokenFactory);
        }
    }
}
